/*
 * Maintains an OpenSearch index of users' favorited goods and serves paged, filtered searches over
 * it. The constructor reads the Search configuration section and builds one client bound to that
 * index, and because the service is a singleton that client is shared by every call. Bulk indexing
 * first calls CreateIndexAsync, which keeps an existing index only if its title field uses one of
 * two accepted analyzer pairs and otherwise deletes and recreates it, trying IK analyzers before
 * standard ones. Bulk writes and bulk deletes end with an explicit refresh so the next search or
 * count sees them. Most failed responses are rethrown as AppException with the client's debug
 * information.
 */
using System.Text.Json;
using MAX.Core.DependencyInjection;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using MAX.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenSearch.Client;
using OpenSearch.Net;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Enums;
using Store.Modules.CloudProduct.Services;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// Registered as a singleton, so the fields and the client below are built once and reused across
/// concurrent requests.
/// </summary>
internal class UserFavoritesIndexService : IUserFavoritesIndexService, ISingletonDependency
{
    /// <summary>
    /// Default budget for reads and searches; CreateClient also uses it as the client-wide request
    /// and retry limit, which calls override per request.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Longer per-request budget for index creation, deletion, refresh and bulk calls, which can
    /// take longer than a query.
    /// </summary>
    private static readonly TimeSpan AdminTimeout = TimeSpan.FromSeconds(30);

    private readonly string _nodeUrl;
    private readonly string _indexName;
    private readonly ILogger<UserFavoritesIndexService> _logger;
    /// <summary>
    /// Built once in the constructor; every method goes through this client, whose default index
    /// and document mapping both point at _indexName.
    /// </summary>
    private readonly IOpenSearchClient _client = null!;

    /// <summary>
    /// Missing Url or FavoritesIndexName settings fall back to empty strings rather than null, and
    /// CreateClient runs only after both fields are set because it reads them.
    /// </summary>
    public UserFavoritesIndexService(
        [FromKeyedServices("CloudProduct")] PluginContext context,
        ILogger<UserFavoritesIndexService> logger)
    {
        var searchSettings = context.Configuration.GetSection("Search");
        _nodeUrl = searchSettings.GetValue<string>("Url") ?? "";
        _indexName = searchSettings.GetValue<string>("FavoritesIndexName") ?? "";
        _logger = logger;
        _client = CreateClient();
    }

    private IOpenSearchClient CreateClient()
    {
        // A single-node pool sends every request to this one URL and does not sniff for or fail
        // over to other nodes.
        var uri = new Uri(_nodeUrl);
        var pool = new SingleNodeConnectionPool(uri);
        // DisableDirectStreaming keeps request and response bodies in memory, which lets the
        // DebugInformation used in the exception messages include them.
        var settings = new ConnectionSettings(pool)
            .DefaultIndex(_indexName)
            .DefaultMappingFor<UserFavoritesSearchDocument>(m => m.IndexName(_indexName))
            .RequestTimeout(QueryTimeout)
            .MaxRetryTimeout(QueryTimeout)
            .PrettyJson()
            .DisableDirectStreaming();

        return new OpenSearchClient(settings);
    }

    public async Task<bool> IndexExistsAsync()
    {
        // Only Exists is read, so a failed call is not told apart from a missing index here.
        var response = await _client.Indices.ExistsAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));
        return response.Exists;
    }

    public async Task<bool> IsIndexMappingHealthyAsync()
    {
        // Callers should only use this when the index exists; a failed GET, including one for a
        // missing index, throws instead of returning false.
        var getResponse = await _client.Indices.GetAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        if (!getResponse.IsValid)
        {
            throw new AppException("读取收藏索引映射失败: " + getResponse.DebugInformation, ResultCode.BusinessError);
        }

        // The response is keyed by concrete index name, so a missing entry is treated as unhealthy
        // rather than as an error.
        if (!getResponse.Indices.TryGetValue(_indexName, out var indexState))
        {
            return false;
        }

        // Healthy only if a title property exists and is mapped as text; a keyword or absent title
        // makes CreateIndexAsync rebuild the index.
        if (indexState.Mappings?.Properties is not { } properties ||
            !properties.TryGetValue(new PropertyName("title"), out var titleProperty) ||
            titleProperty is not ITextProperty textProperty)
        {
            return false;
        }

        var indexAnalyzer = textProperty.Analyzer;
        var searchAnalyzer = textProperty.SearchAnalyzer;
        // The analyzers must match as a pair: for example ik_max_word with a standard search
        // analyzer counts as neither case and returns false.
        var usesIk = indexAnalyzer == "ik_max_word" && searchAnalyzer == "ik_smart";
        var usesStandard = indexAnalyzer == "standard" && searchAnalyzer == "standard";

        return usesIk || usesStandard;
    }

    /// <summary>
    /// Never returns false: it returns true on success and throws on every failure it checks, so
    /// callers can treat it as "ensure the index".
    /// </summary>
    public async Task<bool> CreateIndexAsync()
    {
        var existsResponse = await _client.Indices.ExistsAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (existsResponse.Exists)
        {
            // A healthy existing index is left untouched together with its documents; only an
            // unhealthy one is dropped, which loses every document in it.
            if (await IsIndexMappingHealthyAsync())
            {
                return true;
            }

            _logger.LogWarning("收藏索引 [{Index}] 的映射不完整，正在重建...", _indexName);
            var deleteResponse = await _client.Indices.DeleteAsync(_indexName,
                d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));
            if (!deleteResponse.IsValid)
            {
                throw new AppException("删除损坏的收藏索引失败: " + deleteResponse.DebugInformation, ResultCode.BusinessError);
            }
        }

        // Any invalid first response, not only a missing IK plugin, triggers the retry with
        // standard analyzers.
        var createResponse = await TryCreateIndexAsync(useIk: true);
        if (!createResponse.IsValid)
        {
            _logger.LogWarning("IK 分词插件不可用，收藏索引已回退到 standard 分析器，中文分词将失效。");
            createResponse = await TryCreateIndexAsync(useIk: false);
        }

        if (!createResponse.IsValid)
        {
            throw new AppException("收藏索引创建失败: " + createResponse.DebugInformation, ResultCode.BusinessError);
        }

        _logger.LogInformation("收藏索引 [{Index}] 创建成功。", _indexName);
        return true;
    }

    /// <summary>
    /// Index uses ik_max_word for finer-grained tokens and search uses ik_smart; without IK both
    /// sides use standard.
    /// </summary>
    private async Task<CreateIndexResponse> TryCreateIndexAsync(bool useIk)
    {
        var indexAnalyzer = useIk ? "ik_max_word" : "standard";
        var searchAnalyzer = useIk ? "ik_smart" : "standard";

        // One shard and zero replicas, so the index has no replica copy on another node.
        return await _client.Indices.CreateAsync(_indexName, c => c
            .Settings(s => s
                .NumberOfShards(1)
                .NumberOfReplicas(0))
            .Map<UserFavoritesSearchDocument>(m => m.Properties(p => p
                .Boolean(b => b.Name(x => x.IsSafe))
                .Keyword(k => k.Name(x => x.Id))
                .Number(n => n.Name(x => x.FavId).Type(NumberType.Long))
                .Keyword(k => k.Name(x => x.UserName))
                .Number(n => n.Name(x => x.GroupId).Type(NumberType.Integer))
                .Keyword(k => k.Name(x => x.GroupName))
                .Number(n => n.Name(x => x.GoodsId).Type(NumberType.Long))
                .Number(n => n.Name(x => x.Platform).Type(NumberType.Byte))
                .Text(t => t
                    .Name(x => x.Title)
                    .Analyzer(indexAnalyzer)
                    .SearchAnalyzer(searchAnalyzer))
                .Text(t => t.Name(x => x.ThumbUrl))
                .Number(n => n.Name(x => x.CatId1).Type(NumberType.Integer))
                .Number(n => n.Name(x => x.CatId2).Type(NumberType.Integer))
                .Number(n => n.Name(x => x.CatId3).Type(NumberType.Integer))
                .Number(n => n.Name(x => x.CatId4).Type(NumberType.Integer))
                .Number(n => n.Name(x => x.MinPrice).Type(NumberType.Long))
                .Number(n => n.Name(x => x.SoldQuantity).Type(NumberType.Integer))
                .Date(d => d.Name(x => x.CreatedAt))
            )).RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));
    }

    /// <summary>
    /// Unconditionally drops all indexed documents when the index exists; a missing index is simply
    /// created, and both paths end in CreateIndexAsync.
    /// </summary>
    public async Task<bool> ClearIndexAsync()
    {
        var existsResponse = await _client.Indices.ExistsAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        if (!existsResponse.Exists)
        {
            return await CreateIndexAsync();
        }

        var deleteResponse = await _client.Indices.DeleteAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (!deleteResponse.IsValid)
        {
            throw new AppException($"删除收藏索引 {_indexName} 失败: {deleteResponse.DebugInformation}", ResultCode.BusinessError);
        }

        _logger.LogInformation("收藏索引 [{Index}] 已删除，准备重建。", _indexName);
        // The index was just deleted, so CreateIndexAsync skips its health check and goes straight
        // to creation.
        return await CreateIndexAsync();
    }

    /// <summary>
    /// 更新指定文档的 IsSafe 字段。
    /// </summary>
    public async Task UpdateSafetyAsync(string documentId, bool isSafe)
    {
        // Only is_safe (the mapped name of IsSafe) is sent as a partial document, leaving the rest of the indexed fields as
        // they are.
        var updateResponse = await _client.UpdateAsync<UserFavoritesSearchDocument, object>(documentId, u => u
            .Index(_indexName)
            .Doc(new { is_safe = isSafe })
            .Refresh(Refresh.WaitFor));

        // An update against a document id that is not in the index comes back as an invalid
        // response and throws here.
        if (!updateResponse.IsValid)
        {
            throw new AppException("更新收藏安全状态索引失败: " + updateResponse.DebugInformation, ResultCode.BusinessError);
        }
    }

    /// <summary>
    /// Makes bulk writes and deletes visible to searches and counts before the calling method
    /// returns.
    /// </summary>
    private async Task RefreshIndexAsync()
    {
        var response = await _client.Indices.RefreshAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (!response.IsValid)
        {
            throw new AppException("刷新收藏索引失败: " + response.DebugInformation, ResultCode.BusinessError);
        }
    }

    public async Task IndexDocumentsAsync(IEnumerable<UserFavoritesSearchDocument> documents)
    {
        // Null entries and entries with blank Id are dropped rather than rejected; if nothing is
        // left, the method returns without touching or creating the index.
        if (documents == null) throw new ArgumentNullException(nameof(documents));

        var docs = documents.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).ToList();
        if (docs.Count == 0) return;

        // Runs on every batch, so each call costs at least an exists round trip, plus a mapping
        // read when the index is already there.
        await CreateIndexAsync();

        // Each document is written under its own Id, so re-indexing an Id replaces the stored
        // document instead of adding a second one.
        var bulkResponse = await _client.BulkAsync(b => b
            .Index(_indexName)
            .IndexMany(docs, (descriptor, doc) => descriptor.Id(doc.Id))
            .RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (!bulkResponse.IsValid)
        {
            throw new AppException("批量写入收藏索引失败: " + bulkResponse.DebugInformation, ResultCode.BusinessError);
        }

        await RefreshIndexAsync();
    }

    public async Task DeleteDocumentsAsync(IEnumerable<string> documentIds)
    {
        // A null sequence becomes an empty list, and Distinct removes repeated ids so each is
        // deleted once; ["a","a"," "] gives ["a"].
        var ids = documentIds?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList() ?? [];
        if (ids.Count == 0) return;

        // Unlike IndexDocumentsAsync this never creates the index: with no index there is nothing
        // to delete, so it returns quietly.
        if (!await IndexExistsAsync())
        {
            return;
        }

        // All deletes go in one bulk request built in a loop, with one delete action per id.
        var response = await _client.BulkAsync(b =>
        {
            foreach (var id in ids)
            {
                b.Delete<UserFavoritesSearchDocument>(d => d.Index(_indexName).Id(id));
            }

            b.RequestConfiguration(r => r.RequestTimeout(AdminTimeout));
            return b;
        });

        if (!response.IsValid)
        {
            throw new AppException("删除收藏索引文档失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        await RefreshIndexAsync();
    }

    /// <summary>
    /// Counts every document in the index across all users; a missing index makes the response
    /// invalid and throws.
    /// </summary>
    public async Task<long> CountDocumentsAsync()
    {
        var response = await _client.CountAsync<UserFavoritesSearchDocument>(c => c
            .Index(_indexName)
            .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        if (!response.IsValid)
        {
            throw new AppException("统计收藏索引失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        return response.Count;
    }

    public async Task<(long Total, List<UserFavoritesSearchDocument> Items)> SearchAsync(
        UserFavoritesSearchRequest request,
        UserFavoritesSortBy sortBy)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }

        // SafeStatus 0 applies no safety filter, 1 and 2 filter on IsSafe, and 3 selects documents
        // with no IsSafe value.
        if (request.SafeStatus < 0 || request.SafeStatus > 3)
        {
            throw new AppException("状态必须为 0（全部）、1（安全）、2（违规）或 3（未检测）", ResultCode.ValidationError);
        }

        var keyword = request.Title;
        var groupId = request.GroupId;
        var groupName = request.GroupName;
        var pageIndex = request.PageIndex;
        var pageSize = request.PageSize;

        // Paging is clamped rather than rejected: pageIndex 0 becomes 1, pageSize 0 becomes 20 and
        // 5000 becomes 2000; pageIndex 3 with pageSize 50 gives from 100.
        if (pageIndex < 1) pageIndex = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 2000) pageSize = 2000;

        var from = (pageIndex - 1) * pageSize;

        ISearchResponse<UserFavoritesSearchDocument> searchResponse;
        try
        {
            searchResponse = await _client.SearchAsync<UserFavoritesSearchDocument>(s => s
                .Index(_indexName)
                .Query(q => q
                    .Bool(b =>
                    {
                        // Every clause here goes into filter context, so the user name term is
                        // always required and each optional filter narrows the result further.
                        var filters = new List<Func<QueryContainerDescriptor<UserFavoritesSearchDocument>, QueryContainer>>
                        {
                            f => f.Term(t => t.Field(x => x.UserName).Value(request.UserName))
                        };

                        if (request.SafeStatus == 1 || request.SafeStatus == 2)
                        {
                            // Status 1 matches IsSafe true and status 2 matches IsSafe false;
                            // documents never checked have no value and match neither.
                            filters.Add(f => f.Term(t => t
                                .Field(x => x.IsSafe)
                                .Value(request.SafeStatus == 1)));
                        }
                        else if (request.SafeStatus == 3)
                        {
                            filters.Add(f => f.Bool(k => k
                                .MustNot(
                                    must => must.Exists(e => e.Field(x => x.IsSafe))
                                )));
                        }

                        // GroupId wins when both are given; GroupName is used only when GroupId is
                        // absent.
                        if (groupId.HasValue)
                        {
                            filters.Add(f => f.Term(t => t.Field(x => x.GroupId).Value(groupId.Value)));
                        }
                        else if (!string.IsNullOrWhiteSpace(groupName))
                        {
                            filters.Add(f => f.Term(t => t.Field(x => x.GroupName).Value(groupName)));
                        }

                        // Platform 0 or below is treated as "any platform" and adds no filter.
                        if (request.Platform.HasValue && request.Platform.Value > 0)
                        {
                            filters.Add(f => f.Term(t => t.Field(x => x.Platform).Value(request.Platform.Value)));
                        }

                        if (request.CatId1.HasValue)
                            filters.Add(f => f.Term(t => t.Field(x => x.CatId1).Value(request.CatId1.Value)));
                        if (request.CatId2.HasValue)
                            filters.Add(f => f.Term(t => t.Field(x => x.CatId2).Value(request.CatId2.Value)));
                        if (request.CatId3.HasValue)
                            filters.Add(f => f.Term(t => t.Field(x => x.CatId3).Value(request.CatId3.Value)));
                        if (request.CatId4.HasValue)
                            filters.Add(f => f.Term(t => t.Field(x => x.CatId4).Value(request.CatId4.Value)));

                        // Either bound may be given alone: MinPrice 100 with no MaxPrice becomes
                        // min_price >= 100 with no upper limit, and both bounds are inclusive.
                        if (request.MinPrice.HasValue || request.MaxPrice.HasValue)
                        {
                            filters.Add(f => f.Range(r =>
                            {
                                var range = r.Field(x => x.MinPrice);
                                if (request.MinPrice.HasValue) range = range.GreaterThanOrEquals(request.MinPrice.Value);
                                if (request.MaxPrice.HasValue) range = range.LessThanOrEquals(request.MaxPrice.Value);
                                return range;
                            }));
                        }

                        if (request.MinSoldQuantity.HasValue || request.MaxSoldQuantity.HasValue)
                        {
                            filters.Add(f => f.Range(r =>
                            {
                                var range = r.Field(x => x.SoldQuantity);
                                if (request.MinSoldQuantity.HasValue) range = range.GreaterThanOrEquals(request.MinSoldQuantity.Value);
                                if (request.MaxSoldQuantity.HasValue) range = range.LessThanOrEquals(request.MaxSoldQuantity.Value);
                                return range;
                            }));
                        }

                        b.Filter(filters.ToArray());

                        // The title keyword is a scored match clause, analyzed with the title
                        // field's search analyzer; a blank keyword leaves only the filters.
                        if (!string.IsNullOrWhiteSpace(keyword))
                        {
                            b.Must(m => m.Match(mm => mm.Field(f => f.Title).Query(keyword)));
                        }

                        return b;
                    }))
                .Sort(sort =>
                {
                    // CreatedTimeAsc, PriceAsc, PriceDesc and SoldDesc are handled explicitly; any
                    // other value, including the default, sorts by newest CreatedAt first.
                    return sortBy switch
                    {
                        UserFavoritesSortBy.CreatedTimeAsc => sort.Ascending(f => f.CreatedAt),
                        UserFavoritesSortBy.PriceAsc => sort.Ascending(f => f.MinPrice),
                        UserFavoritesSortBy.PriceDesc => sort.Descending(f => f.MinPrice),
                        UserFavoritesSortBy.SoldDesc => sort.Descending(f => f.SoldQuantity),
                        _ => sort.Descending(f => f.CreatedAt)
                    };
                })
                .From(from)
                .Size(pageSize)
                .TrackTotalHits(true)
                .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));
        }
        catch (OpenSearchClientException ex) when (ex.Response?.Success == false)
        {
            throw new AppException($"收藏检索超时或失败（{QueryTimeout.TotalSeconds}秒）: {ex.Message}", ResultCode.BusinessError);
        }

        if (!searchResponse.IsValid)
        {
            throw new AppException("收藏检索失败: " + searchResponse.DebugInformation, ResultCode.BusinessError);
        }

        // Total counts all matches across pages, while Items holds only the current page's
        // documents.
        return (searchResponse.Total, searchResponse.Documents.ToList());
    }
}
