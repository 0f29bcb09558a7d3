/*
 * Keeps goods rows in the database and a search index in step with each other. Imports upsert each
 * item by Platform and GoodsId and save its raw payload. They then index the item at once when
 * Indexing:Mode is Immediate, or leave it unindexed for IndexPendingGoodsAsync. The IsSegmented
 * flag links these paths: import resets it to 0, and MarkIndexedAsync sets it to 1 for whatever
 * ids the index calls return. Pending indexing and rebuild skip rows whose Status is not 0 or that
 * appear in goods_violation, and deletes act on both the table and the index.
 */
using FreeSql;
using MAX.Plugins;
using Microsoft.Extensions.Configuration;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;
using Store.Modules.CloudProduct.Repositorys;

namespace Store.Modules.CloudProduct.Services;

internal class GoodsService : IGoodsService, MAX.Core.DependencyInjection.IScopedDependency
{
    private readonly GoodsRepository _repository;
    private readonly IOpenSearchService _searchService;
    private readonly IRawDataStorage _rawDataStorage;
    private readonly IConfiguration _configuration;
    private readonly GoodsViolationService _violations;

    public GoodsService(GoodsRepository repository, IOpenSearchService searchService,
        IRawDataStorage rawDataStorage,
        [Microsoft.Extensions.DependencyInjection.FromKeyedServices("CloudProduct")] PluginContext context, GoodsViolationService violations)
    {
        _violations = violations;
        _repository = repository;
        _searchService = searchService;
        _rawDataStorage = rawDataStorage;
        _configuration = context.Configuration;
    }

    /// <summary>
    /// Hits come from the index, sorted by relevance, and become unsaved entities whose MaxPrice is
    /// always 0; Total is the index's hit count, not the list length.
    /// </summary>
    public async Task<(List<GoodsEntity> Items, long Total)> SearchGoodsAsync(GoodsSearchRequest request)
    {
        var searchResult = await _searchService.SearchByTitleAsync(request, GoodsSearchSortBy.Relevance);

        var goodsList = searchResult.Items.Select(a => new GoodsEntity
        {
            Platform = a.Platform,

            GoodsId = a.Id,
            Title = a.Title,
            CatId1 = a.CatId1,
            CatId2 = a.CatId2,
            CatId3 = a.CatId3,
            CatId4 = a.CatId4,
            MinPrice = a.MinPrice,
            MaxPrice = 0,
            SoldQuantity = a.SoldQuantity,
            ThumbUrl = a.ThumbUrl
        }).ToList();

        return (goodsList, searchResult.Total);
    }

    public async Task<GoodsImportResult> ImportGoodsAsync(IEnumerable<GoodsImportItem> items)
    {
        var result = new GoodsImportResult();
        if (items == null) return result;
        // The mode is read once, so the whole batch follows a single indexing mode.
        var indexImmediately = IsImmediateIndexing();

        var documents = new List<GoodsSearchDocument>();
        foreach (var item in items)
        {
            var goods = item?.Goods;
            if (goods == null)
            {
                result.FailedCount++;
                result.Errors.Add("商品数据为空");
                continue;
            }
            var goodsId = goods.GoodsId;
            // A GoodsId of 0 counts as missing, and the item is recorded as a failure without
            // stopping the batch.
            if (goodsId == 0)
            {
                result.FailedCount++;
                result.Errors.Add("商品编号（GoodsId）不能为空");
                continue;
            }

            try
            {
                // Resetting the flag keeps the row unindexed until MarkIndexedAsync confirms it,
                // which in non-immediate mode happens later through IndexPendingGoodsAsync.
                goods.IsSegmented = 0;
                var saved = await UpsertGoodsAsync(goods);
                var rawData = item?.RawData ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(rawData))
                {
                    // Raw data is keyed by the saved GoodsId, and blank payloads are skipped; if
                    // this throws, the row is already upserted but the item still counts as
                    // failed.
                    await _rawDataStorage.SaveAsync(saved.GoodsId, rawData);
                }

                if (indexImmediately)
                {
                    documents.Add(new GoodsSearchDocument
                    {
                        Platform = saved.Platform,
                        Id = saved.GoodsId,
                        Title = saved.Title ?? string.Empty,
                        ThumbUrl = saved.ThumbUrl,
                        CatId1 = saved.CatId1,
                        CatId2 = saved.CatId2,
                        CatId3 = saved.CatId3,
                        CatId4 = saved.CatId4,
                        MinPrice = saved.MinPrice,
                        SoldQuantity = saved.SoldQuantity
                    });
                }
                // In immediate mode each success adds exactly one document, which is what the
                // rollback in the catch below relies on.
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailedCount++;
                result.Errors.Add($"GoodsId={goodsId}: {ex.Message}");
            }
        }

        if (documents.Count > 0)
        {
            try
            {
                // Only ids returned by the index are flagged, so documents it does not confirm
                // stay at IsSegmented 0 and are retried by pending indexing.
                var indexedIds = await _searchService.BulkIndexGoodsAsync(documents);
                await MarkIndexedAsync(indexedIds);
            }
            catch (Exception ex)
            {
                // Every indexed document moves from success to failure. For example, 5 items with
                // one missing id give 4 successes and 4 documents, and the result becomes 0
                // succeeded and 5 failed, while the rows stay saved and unflagged.
                result.FailedCount += documents.Count;
                result.SuccessCount -= documents.Count;
                result.Errors.Add("写入 OpenSearch 失败: " + ex.Message);
            }
        }

        return result;
    }

    public async Task<int> IndexPendingGoodsAsync(int batchSize)
    {
        // A zero or negative batch size falls back to 200.
        if (batchSize <= 0) batchSize = 200;
        // The alias "g" lets the raw NOT EXISTS clause reference the outer row. Each call handles
        // a single batch ordered by GoodsId, so callers repeat until 0 is returned.
        var pending = await _repository.Select.As("g")
            .Where(x => x.IsSegmented == 0 && x.Status == 0)
            .Where("NOT EXISTS (SELECT 1 FROM goods_violation v WHERE v.goods_id = g.goods_id)")
            .OrderBy(x => x.GoodsId)
            .Limit(batchSize)
            .ToListAsync();
        if (pending.Count == 0) return 0;

        var documents = pending.Select(x => new GoodsSearchDocument
        {
            Platform = x.Platform,
            Id = x.GoodsId,
            Title = x.Title ?? string.Empty,
            ThumbUrl = x.ThumbUrl,
            CatId1 = x.CatId1,
            CatId2 = x.CatId2,
            CatId3 = x.CatId3,
            CatId4 = x.CatId4,
            MinPrice = x.MinPrice,
            SoldQuantity = x.SoldQuantity
        }).ToList();

        var indexedIds = await _searchService.BulkIndexGoodsAsync(documents);
        await MarkIndexedAsync(indexedIds);
        // The count is of ids confirmed by the index, which can be lower than the number of
        // pending rows.
        return indexedIds.Length;
    }

    /// <summary>
    /// A match on Platform plus GoodsId keeps the existing primary key and CreatedTime and writes
    /// every other column from the incoming entity. Updates return the incoming object, while
    /// inserts return the repository's result; timestamps use local time.
    /// </summary>
    private async Task<GoodsEntity> UpsertGoodsAsync(GoodsEntity goods)
    {
        var existing = await _repository.Select
            .Where(x => x.Platform == goods.Platform && x.GoodsId == goods.GoodsId)
            .FirstAsync();
        if (existing != null)
        {
            goods.Id = existing.Id;
            goods.GoodsId = existing.GoodsId;
            goods.CreatedTime = existing.CreatedTime;
            goods.UpdatedTime = DateTime.Now;
            await _repository.UpdateAsync(goods);
            return goods;
        }

        goods.CreatedTime = DateTime.Now;
        goods.UpdatedTime = DateTime.Now;

        return await _repository.InsertAsync(goods);
    }

    /// <summary>
    /// There is no platform filter, so a GoodsId shared across platforms yields several rows; null
    /// or empty input returns an empty list without querying.
    /// </summary>
    public async Task<List<GoodsEntity>> GetGoodsByGoodsIdsAsync(IEnumerable<long>? goodsIds)
    {
        var idList = goodsIds?.ToList();
        if (idList == null || idList.Count == 0) return new List<GoodsEntity>();

        return await _repository.Select
            .Where(x => idList.Contains(x.GoodsId))
            .ToListAsync();
    }

    /// <summary>
    /// Violation index entries are cleared first, and then active rows with a positive GoodsId are
    /// paged 1000 at a time by primary key, optionally limited to the given goods ids, rebuilt in
    /// the index and flagged.
    /// </summary>
    public async Task<long> RebuildSearchIndexAsync(IEnumerable<long>? ids = null)
    {
        await _violations.DeleteViolationIndexesAsync(false);

        var idList = ids?.Distinct().ToArray() ?? Array.Empty<long>();
        var lastId = 0L;
        long count = 0;
        List<GoodsEntity> goodsList;
        do
        {
            goodsList = await _repository.Select
                .As("g")
                .Where(x => x.Status == 0
                            && x.GoodsId > 0
                            && x.Id > lastId)
                .WhereIf(idList.Length != 0, x => idList.Contains(x.GoodsId))
                .Where("NOT EXISTS (SELECT 1 FROM goods_violation v WHERE v.goods_id = g.goods_id)")
                .OrderBy(x => x.Id)
                .Limit(1000)
                .ToListAsync();
            if (goodsList.Count == 0)
            {
                break;
            }

            var indexedIds = await _searchService.RebuildIndexAsync(goodsList);
            await MarkIndexedAsync(indexedIds);
            // The total sums the ids the index confirmed, not the rows that were read.
            count += indexedIds.Length;
            // Keyset paging depends on ordering by Id. For example, after a page ending at Id 2000
            // the next query asks for Id > 2000, and an empty page ends the loop.
            lastId = goodsList[^1].Id;
        } while (true);

        return count;
    }

    /// <summary>
    /// Rows are matched by GoodsId across all platforms, and the return value is the count of
    /// distinct requested ids, not affected rows. The index is cleared after the database, so a
    /// failure there leaves rows already changed.
    /// </summary>
    public async Task<int> DeleteGoodsAsync(IEnumerable<long>? ids)
    {
        var idList = ids?.Distinct().ToList();
        if (idList == null || idList.Count == 0) return 0;

        // 检查是否启用软删除
        if (IsSoftDelete())
        {
            // 软删除：设置 status = 1
            await _repository.Orm.Update<GoodsEntity>()
                .Set(x => x.Status, (byte)1)
                .Where(x => idList.Contains(x.GoodsId))
                .ExecuteAffrowsAsync();
        }
        else
        {
            // 硬删除
            await _repository.Orm.Delete<GoodsEntity>()
                .Where(x => idList.Contains(x.GoodsId))
                .ExecuteAffrowsAsync();
        }

        // 同步删除 OpenSearch 索引
        await _searchService.DeleteDocumentsAsync(idList);

        return idList.Count;
    }

    /// <summary>
    /// Only ThumbUrl is written, each source entity being matched by GoodsId; affected rows are
    /// returned.
    /// </summary>
    public Task<int> UpdateThumbUrlAsync(IEnumerable<GoodsEntity> goodsList)
    {
        return _repository.Orm.Update<GoodsEntity>()
            .SetSource(goodsList, a => a.GoodsId)
            .UpdateColumns(a => new { a.ThumbUrl })
            .ExecuteAffrowsAsync();
    }

    /// <summary>
    /// 是否立即索引模式（配置 Indexing:Mode=Immediate）
    /// </summary>
    private bool IsImmediateIndexing()
    {
        // A missing key gives null, which means deferred indexing.
        var mode = _configuration.GetValue<string>("Indexing:Mode");
        return string.Equals(mode, "Immediate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 是否启用软删除（配置 Delete:SoftDelete=true）
    /// true: status 设置为 1（软删除）
    /// false: 直接从数据库删除（硬删除）
    /// </summary>
    private bool IsSoftDelete()
    {
        // Soft delete is the default when the key is absent.
        return _configuration.GetValue<bool?>("Delete:SoftDelete") ?? true;
    }

    /// <summary>
    /// Rows are flagged by GoodsId regardless of platform; null or empty input does nothing.
    /// </summary>
    private async Task MarkIndexedAsync(IEnumerable<long> ids)
    {
        var idList = ids?.ToList();
        if (idList == null || idList.Count == 0) return;
        await _repository.Orm.Update<GoodsEntity>()
            .Set(x => x.IsSegmented, (byte)1)
            .Where(x => idList.Contains(x.GoodsId))
            .ExecuteAffrowsAsync();
    }
}
