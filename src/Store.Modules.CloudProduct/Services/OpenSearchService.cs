/*
 * Keeps a goods search index on a single OpenSearch node and answers title searches against it.
 * The constructor reads Search:Url and Search:IndexName from the keyed plugin configuration and
 * builds one client whose defaults use the short query timeout; admin calls raise that timeout per
 * request. Both document-writing paths, AddDocumentAsync and BulkIndexGoodsAsync (which
 * RebuildIndexAsync feeds), call CreateIndexAsync first. It checks existence and the title
 * analyzers, and deletes and recreates an index whose mapping is not recognised. Search and count
 * treat a missing index as empty, while IndexExistsAsync and the other operations raise failures
 * as AppException; GetStatusAsync instead folds every outcome into a status object.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using MAX.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenSearch.Client;
using OpenSearch.Net;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 商品搜索索引服务：索引名取 Search:IndexName，文档为 GoodsSearchDocument，文档 ID 即商品 ID（GoodsId）。
/// </summary>
internal class OpenSearchService : IOpenSearchService
{
    /// <summary>
    /// 查询类请求（存在性、检索、统计、状态）使用短超时；创建、删除、批量写入和刷新使用较长的管理超时。
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AdminTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Upper bound on the page size in SearchByTitleAsync; a request for 5000 rows is cut to 2000.
    /// </summary>
    private const int MaxPageSize = 2000;

    /// <summary>
    /// IsError compares this ordinally, with case, against the error type in the node's response.
    /// </summary>
    private const string IndexNotFoundError = "index_not_found_exception";

    /// <summary>
    /// Kept for status output and messages; the client builds its own Uri from this value.
    /// </summary>
    private readonly string _nodeUrl;
    /// <summary>
    /// Used both as the client's default index and explicitly on each call, so every request
    /// targets this one name.
    /// </summary>
    private readonly string _indexName;
    private readonly ILogger<OpenSearchService> _logger;
    /// <summary>
    /// Built once in the constructor and reused for every call this instance makes.
    /// </summary>
    private readonly IOpenSearchClient _client;

    public OpenSearchService(
        [FromKeyedServices("CloudProduct")] PluginContext context,
        ILogger<OpenSearchService> logger)
    {
        // Settings come from the keyed plugin context's configuration rather than the host's; a
        // missing IndexName becomes an empty string.
        var searchSettings = context.Configuration.GetSection("Search");
        _nodeUrl = searchSettings.GetValue<string>("Url") ?? "";
        _indexName = searchSettings.GetValue<string>("IndexName") ?? "";
        _logger = logger;
        _client = CreateClient();
    }

    private IOpenSearchClient CreateClient()
    {
        // 缺少 Url 配置时为空字符串，Uri 构造会抛出异常，服务因此无法构造（插件注册时也会校验该配置）。
        var uri = new Uri(_nodeUrl);
        // Every request goes to this one node; the pool has no other node to fail over to.
        var pool = new SingleNodeConnectionPool(uri);
        // Calls without their own request configuration inherit the 5-second query timeout, and
        // admin operations override it per request. DisableDirectStreaming keeps request and
        // response bodies, so the DebugInformation placed in exception messages includes them.
        var settings = new ConnectionSettings(pool)
            .DefaultIndex(_indexName)
            .DefaultMappingFor<GoodsSearchDocument>(m => m.IndexName(_indexName))
            .RequestTimeout(QueryTimeout)
            .MaxRetryTimeout(QueryTimeout)
            .PrettyJson()
            .DisableDirectStreaming();

        return new OpenSearchClient(settings);
    }

    public async Task<bool> IndexExistsAsync()
    {
        var response = await _client.Indices.ExistsAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        // HEAD 请求的 404 是正常应答（索引不存在，此时 IsValid 为 false 但 ApiCall.Success 为 true）；
        // 连不上节点或其他错误时抛出，以免调用方把"节点不可用"误当作"索引不存在"（例如删除文档时直接跳过）。
        if (response.ApiCall?.Success != true)
        {
            throw new AppException("检查商品索引是否存在失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        return response.Exists;
    }

    public async Task<bool> IsIndexMappingHealthyAsync()
    {
        // A read failure other than a missing index propagates as an exception from
        // ReadTitleMappingAsync instead of returning false.
        var mapping = await ReadTitleMappingAsync();
        return mapping.Found && mapping.IsText && IsKnownAnalyzerPair(mapping.IndexAnalyzer, mapping.SearchAnalyzer);
    }

    /// <summary>
    /// 读取索引映射中 title 字段的分析器。索引不存在时 Found 为 false；其他读取失败抛出异常，
    /// 这样临时故障不会被当成映射损坏而导致索引被删除重建。
    /// </summary>
    private async Task<(bool Found, bool IsText, string? IndexAnalyzer, string? SearchAnalyzer)> ReadTitleMappingAsync()
    {
        // Reads the whole index definition; only the mapping of the title field is inspected
        // below.
        var getResponse = await _client.Indices.GetAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        if (!getResponse.IsValid)
        {
            // Only a missing index maps to Found false. Timeouts, refused connections and other
            // server errors carry no matching error type and throw.
            if (IsError(getResponse, IndexNotFoundError))
            {
                return (false, false, null, null);
            }

            throw new AppException("读取商品索引映射失败: " + getResponse.DebugInformation, ResultCode.BusinessError);
        }

        // 请求成功但结果中没有该索引名（例如名称解析到了别的索引），视为映射不健康。
        if (!getResponse.Indices.TryGetValue(_indexName, out var indexState))
        {
            return (false, false, null, null);
        }

        // 缺少映射、缺少 title 字段或 title 不是 text 字段，都视为不健康，由 CreateIndexAsync 重建。
        if (indexState.Mappings?.Properties is not { } properties ||
            !properties.TryGetValue(new PropertyName("title"), out var titleProperty) ||
            titleProperty is not ITextProperty textProperty)
        {
            return (true, false, null, null);
        }

        // Analyzer and SearchAnalyzer are null when the mapping doesn't state them, so a text
        // title with default analyzers yields (true, true, null, null) and is judged unhealthy.
        return (true, true, textProperty.Analyzer, textProperty.SearchAnalyzer);
    }

    /// <summary>
    /// 只有 TryCreateIndexAsync 可能产生的两组分析器才算健康；ik_max_word 搭配 standard 之类的混合组合视为损坏。
    /// </summary>
    private static bool IsKnownAnalyzerPair(string? indexAnalyzer, string? searchAnalyzer)
    {
        // Comparison is exact and case-sensitive: ("ik_max_word", "ik_smart") and ("standard",
        // "standard") pass, while (null, null) or ("IK_MAX_WORD", "ik_smart") fail.
        var usesIk = indexAnalyzer == "ik_max_word" && searchAnalyzer == "ik_smart";
        var usesStandard = indexAnalyzer == "standard" && searchAnalyzer == "standard";
        return usesIk || usesStandard;
    }

    /// <summary>
    /// Returns true on every path that does not throw, so callers only ever see failure as an
    /// AppException. Only the title mapping is checked: an existing index with known title
    /// analyzers keeps its other field types and shard settings as they were created.
    /// </summary>
    public async Task<bool> CreateIndexAsync()
    {
        // If the node cannot be reached, IndexExistsAsync throws here and nothing is deleted or
        // created.
        if (await IndexExistsAsync())
        {
            // 已存在且 title 映射为已知分析器组合时直接返回；否则删除重建，索引中已有的文档会全部丢失，
            // 需要调用 RebuildIndex 重新写入。
            if (await IsIndexMappingHealthyAsync())
            {
                return true;
            }

            _logger.LogWarning("商品索引 [{Index}] 的映射不完整，正在重建（已有文档将被清除，请随后重建索引）...", _indexName);
            var deleteResponse = await _client.Indices.DeleteAsync(_indexName,
                d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));
            // An index that is already gone when the delete arrives counts as deleted, and
            // creation proceeds.
            if (!deleteResponse.IsValid && !IsError(deleteResponse, IndexNotFoundError))
            {
                throw new AppException("删除损坏的商品索引失败: " + deleteResponse.DebugInformation, ResultCode.BusinessError);
            }
        }

        // IK 分析器只有在节点安装了分词插件时才存在；节点拒绝创建时改用 standard 分析器重试一次，
        // 此时中文标题按单字切分。连不上节点时不重试，直接报错。
        var createResponse = await TryCreateIndexAsync(useIk: true);
        // The fallback is chosen by status code alone, so every answered rejection retries
        // whatever its error type. A null status means no HTTP answer arrived.
        if (!createResponse.IsValid && createResponse.ApiCall?.HttpStatusCode != null)
        {
            _logger.LogWarning("IK 分词插件不可用，商品索引已回退到 standard 分析器，中文分词将失效。");
            // The second response replaces the first, so a failure reported below carries the
            // standard attempt's DebugInformation.
            createResponse = await TryCreateIndexAsync(useIk: false);
        }

        // 只有 IK 尝试和 standard 回退都失败（或节点不可用）时才会走到这里。
        if (!createResponse.IsValid)
        {
            throw new AppException("商品索引创建失败: " + createResponse.DebugInformation, ResultCode.BusinessError);
        }

        _logger.LogInformation("商品索引 [{Index}] 创建成功。", _indexName);
        return true;
    }

    private async Task<CreateIndexResponse> TryCreateIndexAsync(bool useIk)
    {
        // These pairs match the two that IsKnownAnalyzerPair accepts. The shard and replica
        // settings below apply only at creation; CreateIndexAsync never revisits them for an
        // existing index.
        var indexAnalyzer = useIk ? "ik_max_word" : "standard";
        var searchAnalyzer = useIk ? "ik_smart" : "standard";

        // 字段名来自 GoodsSearchDocument 上的特性（platform、id、title、thumbUrl、cat_id_1..4、min_price、sold_quantity），
        // 这里显式列出属性，以便 title 的分析器可以在 IK 与 standard 之间切换。
        return await _client.Indices.CreateAsync(_indexName, c => c
            .Settings(s => s
                .NumberOfShards(1)
                .NumberOfReplicas(0))
            .Map<GoodsSearchDocument>(m => m.Properties(p => p
                .Number(n => n.Name(x => x.Platform).Type(NumberType.Byte))
                .Number(n => n.Name(x => x.Id).Type(NumberType.Long))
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
            )).RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));
    }

    public async Task<bool> ClearIndexAsync()
    {
        // An unreachable node makes IndexExistsAsync throw before anything is deleted.
        if (!await IndexExistsAsync())
        {
            // 索引不存在时直接创建；否则整个索引删除后重建，因此"清除"也会重置映射。
            return await CreateIndexAsync();
        }

        // Deletes the whole index rather than its documents. The CreateIndexAsync call below then
        // finds no index and creates it fresh with the IK or standard mapping.
        var deleteResponse = await _client.Indices.DeleteAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (!deleteResponse.IsValid && !IsError(deleteResponse, IndexNotFoundError))
        {
            throw new AppException($"删除商品索引 {_indexName} 失败: {deleteResponse.DebugInformation}", ResultCode.BusinessError);
        }

        _logger.LogInformation("商品索引 [{Index}] 已删除，准备重建。", _indexName);
        return await CreateIndexAsync();
    }

    public async Task DeleteIndexAsync()
    {
        // Sends the delete without checking existence first; a missing index is recognised from
        // the error type instead.
        var response = await _client.Indices.DeleteAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        // 删除不存在的索引视为已完成，重复调用不报错。
        if (!response.IsValid && IsError(response, IndexNotFoundError))
        {
            _logger.LogInformation("商品索引 [{Index}] 不存在，无需删除。", _indexName);
            return;
        }

        // Any other failure, including an unreachable node, is thrown.
        if (!response.IsValid)
        {
            throw new AppException($"删除商品索引 {_indexName} 失败: {response.DebugInformation}", ResultCode.BusinessError);
        }

        _logger.LogInformation("商品索引 [{Index}] 已删除。", _indexName);
    }

    public async Task AddDocumentAsync(GoodsSearchDocument document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        // Zero and negative IDs are rejected, since the value becomes the document's _id. After
        // this check, each call makes an existence request, plus a mapping read when the index
        // exists, before it writes.
        if (document.Id <= 0)
        {
            throw new AppException("商品搜索文档的 ID 必须大于 0", ResultCode.ValidationError);
        }

        // 写入前确保索引存在且映射健康，避免节点按动态映射自动建出没有分析器的索引。
        await CreateIndexAsync();

        // 同 ID 的文档会被整体覆盖；WaitFor 使文档在返回时即可被检索到。
        var response = await _client.IndexAsync(document, i => i
            .Index(_indexName)
            .Id(document.Id)
            .Refresh(Refresh.WaitFor)
            .RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        // IsValid is false for a failed call or a rejected document, and both are thrown.
        if (!response.IsValid)
        {
            throw new AppException("写入商品索引文档失败: " + response.DebugInformation, ResultCode.BusinessError);
        }
    }

    public async Task<long[]> BulkIndexGoodsAsync(IEnumerable<GoodsSearchDocument> documents)
    {
        // 空文档和 ID 无效的文档直接丢弃。
        var docs = documents?.Where(x => x != null && x.Id > 0).ToList() ?? [];
        // An empty batch returns before any request, so the index is neither checked nor created.
        if (docs.Count == 0) return [];

        // Reached only for a non-empty batch, so an empty call never creates the index.
        await CreateIndexAsync();

        // Each document's Id becomes its _id, so indexing an existing goods ID again overwrites
        // that document.
        var response = await _client.BulkAsync(b => b
            .Index(_indexName)
            .IndexMany(docs, (descriptor, doc) => descriptor.Id(doc.Id))
            .Refresh(Refresh.WaitFor)
            .RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        // 整个请求失败（连不上节点、超时、请求被拒）时抛出；单条失败不影响其他文档，只返回成功写入的 ID。
        if (response.ApiCall?.Success != true || response.Items == null)
        {
            throw new AppException("批量写入商品索引失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        // Sized for the case where every document succeeds.
        var indexedIds = new List<long>(docs.Count);
        foreach (var item in response.Items)
        {
            // 201 means a new document and 200 an overwrite; any other status, an item error or an
            // unparsable _id leaves the ID out. Example: items 7→201, 8→200, 9→429 return [7, 8].
            if (item.Error == null && item.Status is StatusCodes.Status200OK or StatusCodes.Status201Created && long.TryParse(item.Id, out var id))
            {
                indexedIds.Add(id);
            }
        }

        // Distinct collapses duplicate IDs that were sent in one batch.
        return indexedIds.Distinct().ToArray();
    }

    public async Task DeleteDocumentsAsync(IEnumerable<long> ids)
    {
        // null 视为空集合；无效或重复的 ID 去掉后每个只发送一次。
        var idList = ids?.Where(x => x > 0).Distinct().ToList() ?? [];
        if (idList.Count == 0) return;

        // 索引不存在时没有可删除的文档；节点不可用时 IndexExistsAsync 会抛出，调用方据此保留待重试状态。
        if (!await IndexExistsAsync())
        {
            return;
        }

        // All deletes go out in one bulk request, however many IDs are passed.
        var response = await _client.BulkAsync(b =>
        {
            foreach (var id in idList)
            {
                b.Delete<GoodsSearchDocument>(d => d.Index(_indexName).Id(id));
            }

            // WaitFor returns only after the deletions are visible to searches.
            b.Refresh(Refresh.WaitFor);
            b.RequestConfiguration(r => r.RequestTimeout(AdminTimeout));
            return b;
        });

        // Checked with ApiCall.Success rather than IsValid, so item errors are judged one by one
        // below.
        if (response.ApiCall?.Success != true || response.Items == null)
        {
            throw new AppException("删除商品索引文档失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        // 文档本来就不存在（404 not_found）不算错误；其余单条失败都要抛出，
        // 因为调用方会在删除成功后把商品标记为已下架。
        var failures = response.Items
            .Where(item => item.Error != null || item.Status is not (StatusCodes.Status200OK or StatusCodes.Status404NotFound))
            .Select(item => $"{item.Id}({item.Status} {item.Error?.Type}: {item.Error?.Reason})")
            .ToList();
        // Example: if 3 IDs are sent and one gets status 429, the call throws with 1/3 and that
        // item's error type and reason; at most five failures are listed.
        if (failures.Count > 0)
        {
            throw new AppException(
                $"删除商品索引文档失败：{failures.Count}/{idList.Count} 条，例如 {string.Join("; ", failures.Take(5))}", ResultCode.BusinessError);
        }
    }

    public async Task<(long Total, List<GoodsSearchDocument> Items)> SearchByTitleAsync(
        GoodsSearchRequest request,
        GoodsSearchSortBy sortBy = GoodsSearchSortBy.Relevance)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));

        // Example: PageIndex 0 and PageSize 0 become page 1 of 20 rows, and PageSize 5000 becomes
        // 2000.
        var pageIndex = request.PageIndex;
        var pageSize = request.PageSize;
        // 页码小于 1 按第 1 页；每页条数小于 1 时取 20，最多 2000（SearchGoods 已校验，SearchGoodsToIds 未校验）。
        if (pageIndex < 1) pageIndex = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > MaxPageSize) pageSize = MaxPageSize;

        // 偏移按修正后的页码计算，例如每页 50 条的第 3 页跳过 100 条。
        var from = (pageIndex - 1) * pageSize;

        // 多个关键词用空格（含全角空格）分隔，每个关键词都必须命中标题；
        // 单个关键词内的分词也必须全部命中（operator=and），避免按单字回退时几乎所有商品都匹配。
        var keywords = (request.Title ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The sort is resolved from both the sortBy argument and the request's own SortBy and
        // SortOrder before the query is built.
        var (sortField, ascending) = ResolveSort(request, sortBy);

        // TrackTotalHits(true) asks for an exact Total instead of a capped estimate, so page
        // counts stay right for large result sets.
        var searchResponse = await _client.SearchAsync<GoodsSearchDocument>(s => s
            .Index(_indexName)
            .Query(q => q
                .Bool(b =>
                {
                    // 除标题外的条件都放在 filter 中，不参与评分。
                    var filters = new List<Func<QueryContainerDescriptor<GoodsSearchDocument>, QueryContainer>>();

                    // 平台为 0（PlatformType.None）或未提供时不按平台过滤。
                    if (request.Platform is > 0)
                    {
                        // Term is an exact match on the stored byte value.
                        filters.Add(f => f.Term(t => t.Field(x => x.Platform).Value(request.Platform.Value)));
                    }

                    // Each category level filters on its own, and a value of 0 still filters
                    // because only HasValue is tested.
                    if (request.CatId1.HasValue)
                        filters.Add(f => f.Term(t => t.Field(x => x.CatId1).Value(request.CatId1.Value)));
                    if (request.CatId2.HasValue)
                        filters.Add(f => f.Term(t => t.Field(x => x.CatId2).Value(request.CatId2.Value)));
                    if (request.CatId3.HasValue)
                        filters.Add(f => f.Term(t => t.Field(x => x.CatId3).Value(request.CatId3.Value)));
                    if (request.CatId4.HasValue)
                        filters.Add(f => f.Term(t => t.Field(x => x.CatId4).Value(request.CatId4.Value)));

                    // Range filters only match documents that have the field, so goods without
                    // min_price drop out once either bound is given.
                    if (request.MinPrice.HasValue || request.MaxPrice.HasValue)
                    {
                        // 价格区间（单位：分）含两端，作用于 min_price，可以只给一端。
                        filters.Add(f => f.LongRange(r =>
                        {
                            var range = r.Field(x => x.MinPrice);
                            // Example: MinPrice 1000 alone keeps min_price >= 1000 with no upper
                            // limit.
                            if (request.MinPrice.HasValue) range = range.GreaterThanOrEquals(request.MinPrice.Value);
                            if (request.MaxPrice.HasValue) range = range.LessThanOrEquals(request.MaxPrice.Value);
                            return range;
                        }));
                    }

                    if (request.MinSoldQuantity.HasValue || request.MaxSoldQuantity.HasValue)
                    {
                        // 销量区间含两端，可以只给一端。
                        filters.Add(f => f.LongRange(r =>
                        {
                            var range = r.Field(x => x.SoldQuantity);
                            if (request.MinSoldQuantity.HasValue) range = range.GreaterThanOrEquals(request.MinSoldQuantity.Value);
                            if (request.MaxSoldQuantity.HasValue) range = range.LessThanOrEquals(request.MaxSoldQuantity.Value);
                            return range;
                        }));
                    }

                    // With no conditions the array is empty and the query filters nothing.
                    b.Filter(filters.ToArray());

                    // 标题是唯一参与评分的条件；没有关键词时按条件过滤全部商品。
                    if (keywords.Count > 0)
                    {
                        // Splitting with a null separator cuts on any Unicode whitespace, and
                        // duplicates are then dropped ignoring case. Example: "Red shoe RED" gives
                        // two Must clauses, one for "Red" and one for "shoe", each requiring all
                        // of its own tokens.
                        b.Must(keywords
                            .Select(keyword => (Func<QueryContainerDescriptor<GoodsSearchDocument>, QueryContainer>)(m => m
                                .Match(mm => mm
                                    .Field(x => x.Title)
                                    .Query(keyword)
                                    .Operator(Operator.And))))
                            .ToArray());
                    }

                    return b;
                }))
            .Sort(sort =>
            {
                // Final order is the chosen field, then score descending, then Id ascending. With
                // no sort field and no keywords every score ties, so results come in Id order.
                if (sortField != null)
                {
                    // 缺少价格的商品无论升降序都排在最后。
                    sort = ascending ? sort.Ascending(sortField) : sort.Descending(sortField);
                }

                // 相关度相同（或没有关键词、得分都相同）时按商品 ID 升序，保证翻页时结果稳定、不重复不遗漏。
                return sort
                    .Descending(SortSpecialField.Score)
                    .Ascending(x => x.Id);
            })
            .From(from)
            .Size(pageSize)
            .TrackTotalHits(true)
            .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        // An unreachable node also lands here with no server error, so it throws rather than
        // returning empty.
        if (!searchResponse.IsValid)
        {
            // 还没有写入过任何商品时索引尚未创建，此时结果为空而不是报错。
            if (IsError(searchResponse, IndexNotFoundError))
            {
                _logger.LogWarning("商品索引 [{Index}] 不存在，检索结果为空。", _indexName);
                return (0, []);
            }

            throw new AppException("商品检索失败: " + searchResponse.DebugInformation, ResultCode.BusinessError);
        }

        // Total counts all matches, not just this page; Items holds the stored documents of this
        // page.
        return (searchResponse.Total, searchResponse.Documents.ToList());
    }

    /// <summary>
    /// 排序字段：sortBy 指定价格或销量排序时以它为准；为 Relevance（现有调用方都传这个值）时，
    /// 请求的 SortBy 为 MinPrice 或 SoldQuantity 则按 SortOrder 排序，
    /// 其他值（包括默认的 CreatedTime，索引中没有该字段）按相关度排序。
    /// </summary>
    private static (Expression<Func<GoodsSearchDocument, object>>? Field, bool Ascending) ResolveSort(
        GoodsSearchRequest request,
        GoodsSearchSortBy sortBy)
    {
        // A sortBy other than Relevance wins outright and ignores the request's SortOrder; for
        // example, PriceAsc always sorts min_price ascending.
        switch (sortBy)
        {
            case GoodsSearchSortBy.PriceAsc:
                // The null-forgiving operator only silences the compiler; the expression just
                // names the field.
                return (x => x.MinPrice!, true);
            case GoodsSearchSortBy.PriceDesc:
                return (x => x.MinPrice!, false);
            case GoodsSearchSortBy.SoldDesc:
                return (x => x.SoldQuantity, false);
        }

        // Ascending only for "asc" after trimming, ignoring case; null or any other value sorts
        // descending. Example: SortBy " MinPrice " with SortOrder "ASC" gives (MinPrice, true).
        var ascending = string.Equals(request.SortOrder?.Trim(), "asc", StringComparison.OrdinalIgnoreCase);
        return request.SortBy?.Trim().ToLowerInvariant() switch
        {
            "minprice" => (x => x.MinPrice!, ascending),
            "soldquantity" => (x => x.SoldQuantity, ascending),
            _ => (null, false)
        };
    }

    public async Task<OpenSearchStatusDto> GetStatusAsync()
    {
        // Started before any request, so the reported time also covers early returns and failures.
        var stopwatch = Stopwatch.StartNew();
        var status = new OpenSearchStatusDto
        {
            NodeUrl = _nodeUrl,
            IndexName = _indexName
        };

        // 此方法不抛出异常：节点不可用时 Connected 为 false，并在 Message 中说明原因，
        // 同时记录警告日志（启动检查 CloudProductSearchStartup 只在异常时记录日志）。
        try
        {
            var health = await _client.Cluster.HealthAsync(selector: h => h
                .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

            // 没有 HTTP 状态码说明请求没有到达节点（连接被拒绝、超时、地址错误等）。
            if (health.ApiCall?.HttpStatusCode == null)
            {
                status.Message = $"无法连接搜索节点 {_nodeUrl}: {health.OriginalException?.GetBaseException().Message}";
                // Exits before Connected or Healthy is assigned, so this path sets neither of
                // them.
                return Finish(status, stopwatch);
            }

            // Any HTTP answer counts as connected, even an error status from the health call.
            status.Connected = true;
            var problems = new List<string>();

            if (health.IsValid)
            {
                status.ClusterName = health.ClusterName;
                status.ClusterStatus = health.Status.ToString().ToLowerInvariant();
                status.NumberOfNodes = health.NumberOfNodes;
                status.NumberOfDataNodes = health.NumberOfDataNodes;
                status.ActivePrimaryShards = health.ActivePrimaryShards;
                status.ActiveShards = health.ActiveShards;
                status.RelocatingShards = health.RelocatingShards;
                status.InitializingShards = health.InitializingShards;
                status.UnassignedShards = health.UnassignedShards;
                // Only red is a problem; a yellow cluster with a healthy index is still reported
                // as Healthy.
                if (health.Status == Health.Red)
                {
                    problems.Add("集群状态为 red");
                }
            }
            else
            {
                problems.Add($"读取集群健康状态失败（HTTP {health.ApiCall.HttpStatusCode}）: "
                             + (health.ServerError?.Error?.Reason ?? health.OriginalException?.Message));
            }

            // Exceptions from here on, including those from IndexExistsAsync and
            // ReadTitleMappingAsync, go to the catch. The catch replaces the message and drops the
            // problems gathered so far.
            status.IndexExists = await IndexExistsAsync();
            if (status.IndexExists)
            {
                var count = await _client.CountAsync<GoodsSearchDocument>(c => c
                    .Index(_indexName)
                    .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));
                // A failed count is recorded, but the mapping check still runs.
                if (count.IsValid)
                {
                    status.DocumentCount = count.Count;
                }
                else
                {
                    problems.Add("统计文档数量失败: " + (count.ServerError?.Error?.Reason ?? count.OriginalException?.Message));
                }

                var mapping = await ReadTitleMappingAsync();
                status.IndexAnalyzer = mapping.IndexAnalyzer;
                status.SearchAnalyzer = mapping.SearchAnalyzer;
                // Same test as IsIndexMappingHealthyAsync, repeated here so the analyzer names can
                // be reported as well.
                status.MappingHealthy = mapping.Found && mapping.IsText &&
                                        IsKnownAnalyzerPair(mapping.IndexAnalyzer, mapping.SearchAnalyzer);
                if (!status.MappingHealthy)
                {
                    problems.Add($"商品索引 [{_indexName}] 的 title 映射异常（analyzer={mapping.IndexAnalyzer ?? "无"}，" +
                                 $"search_analyzer={mapping.SearchAnalyzer ?? "无"}），写入时将删除重建");
                }
            }
            else
            {
                problems.Add($"商品索引 [{_indexName}] 不存在，首次写入或调用 CreateIndex 时创建");
            }

            // Healthy only when no problem was collected; otherwise the message joins all of them.
            status.Healthy = problems.Count == 0;
            status.Message = status.Healthy
                ? $"搜索服务正常：集群 {status.ClusterName}（{status.ClusterStatus}），索引 [{_indexName}] " +
                  $"共 {status.DocumentCount} 条文档，分析器 {status.IndexAnalyzer}/{status.SearchAnalyzer}"
                : string.Join("；", problems);
        }
        catch (Exception exception)
        {
            // 例如读取过程中节点断开；已取得的字段保留，Healthy 为 false。
            status.Healthy = false;
            status.Message = $"查询搜索服务状态失败: {exception.Message}";
        }

        return Finish(status, stopwatch);
    }

    private OpenSearchStatusDto Finish(OpenSearchStatusDto status, Stopwatch stopwatch)
    {
        // Shared by the early return and the normal end, so both record elapsed time and log at
        // Information when healthy and at Warning otherwise.
        status.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
        if (status.Healthy)
        {
            _logger.LogInformation("OpenSearch 状态检查（{Elapsed} ms）：{Message}", status.ElapsedMilliseconds, status.Message);
        }
        else
        {
            _logger.LogWarning("OpenSearch 状态检查（{Elapsed} ms）：{Message}", status.ElapsedMilliseconds, status.Message);
        }

        return status;
    }

    public async Task RefreshIndexAsync()
    {
        // Makes recent writes visible to search. Unlike count and search, this call does not
        // special-case a missing index, which throws.
        var response = await _client.Indices.RefreshAsync(_indexName,
            d => d.RequestConfiguration(r => r.RequestTimeout(AdminTimeout)));

        if (!response.IsValid)
        {
            throw new AppException("刷新商品索引失败: " + response.DebugInformation, ResultCode.BusinessError);
        }
    }

    public async Task<long> CountDocumentsAsync()
    {
        // Counts without a query, so every document in the index is included.
        var response = await _client.CountAsync<GoodsSearchDocument>(c => c
            .Index(_indexName)
            .RequestConfiguration(r => r.RequestTimeout(QueryTimeout)));

        if (!response.IsValid)
        {
            // 索引尚未创建时没有文档。
            if (IsError(response, IndexNotFoundError))
            {
                return 0;
            }

            throw new AppException("统计商品索引失败: " + response.DebugInformation, ResultCode.BusinessError);
        }

        return response.Count;
    }

    public async Task<long[]> RebuildIndexAsync(IEnumerable<GoodsEntity> goodsList)
    {
        // 与 GoodsService 写入索引时的映射一致：文档 ID 为商品 ID（GoodsId），而不是数据库自增 ID。
        // 只覆盖写入传入的商品，不清空索引（调用方按批次多次调用）。
        var documents = goodsList?
            .Where(x => x != null)
            .Select(x => new GoodsSearchDocument
            {
                Platform = x.Platform,
                Id = x.GoodsId,
                Title = x.Title ?? string.Empty,
                ThumbUrl = x.ThumbUrl!,
                CatId1 = x.CatId1,
                CatId2 = x.CatId2,
                CatId3 = x.CatId3,
                CatId4 = x.CatId4,
                MinPrice = x.MinPrice,
                SoldQuantity = x.SoldQuantity
            })
            .ToList() ?? [];

        // A null list or null entries are dropped, and BulkIndexGoodsAsync discards documents
        // whose GoodsId is 0 or less. The returned IDs are GoodsId values, and a null Title is
        // stored as an empty string.
        return await BulkIndexGoodsAsync(documents);
    }

    /// <summary>
    /// 节点是否以指定类型的错误拒绝了请求（例如 index_not_found_exception）。
    /// </summary>
    private static bool IsError(IResponse response, string errorType) =>
        string.Equals(response.ServerError?.Error?.Type, errorType, StringComparison.Ordinal);
}
