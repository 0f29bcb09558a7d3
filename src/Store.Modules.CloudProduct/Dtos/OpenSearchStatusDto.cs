/*
 * Holds one snapshot of an OpenSearch connection. It covers connection and health flags, cluster
 * name and status, node and shard counts, whether the index exists and its mapping is healthy, the
 * index and search analyzers, the elapsed time and a message.
 */
namespace Store.Modules.CloudProduct.Dtos;
public class OpenSearchStatusDto {
    public bool Connected { get; set; }
    public bool Healthy { get; set; }
    public string NodeUrl { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public string ClusterName { get; set; }
    public string ClusterStatus { get; set; }
    public int NumberOfNodes { get; set; }
    public int NumberOfDataNodes { get; set; }
    public int ActivePrimaryShards { get; set; }
    public int ActiveShards { get; set; }
    public int RelocatingShards { get; set; }
    public int InitializingShards { get; set; }
    public int UnassignedShards { get; set; }

    /// <summary>
    /// Starts at -1, so a count that was never filled in differs from an index that really holds 0
    /// documents.
    /// </summary>
    public long DocumentCount { get; set; } = -1;
    public bool IndexExists { get; set; }
    public bool MappingHealthy { get; set; }

    public string IndexAnalyzer { get; set; }
    public string SearchAnalyzer { get; set; }
    public long ElapsedMilliseconds { get; set; }
    public string Message { get; set; }
}
