// Stand-in for the OpenSearch .NET client (OpenSearch.Client / OpenSearch.Net), which no registry
// here serves. OpenSearch.Client is a fork of NEST 7, so these names hand on to NEST and
// Elasticsearch.Net 7.17.5; the projects that use it import the Nest namespaces globally.
using Elasticsearch.Net;
using Nest;

namespace OpenSearch.Client
{
    public interface IOpenSearchClient : IElasticClient;

    public class OpenSearchClient(IConnectionSettingsValues settings) : ElasticClient(settings), IOpenSearchClient;
}

namespace OpenSearch.Net
{
    public class OpenSearchClientException(PipelineFailure failureReason, string message, IApiCallDetails apiCall)
        : ElasticsearchClientException(failureReason, message, apiCall);
}
