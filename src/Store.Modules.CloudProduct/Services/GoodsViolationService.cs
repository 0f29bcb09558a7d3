/*
 * Validates goods-violation input and keeps the database and the search index in step. Reporting
 * groups reasons per goods, stores them, and removes the goods from the index. Logging and paging
 * handle violation logs, and status lookup returns the stored reasons per goods. Removal lifts
 * violations and then rebuilds the index. Reporting, removal and the maintenance re-delete take
 * the shared index lock around their state changes, so a delete and a restore cannot interleave.
 * Database writes come first and index calls second; a failed index call is logged rather than
 * rethrown, leaving the stored state for a later retry.
 */
using Microsoft.Extensions.Logging;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Repositorys;
using MAX.Core.DependencyInjection;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 商品违规处理 — 字典接入、上报、扩展查询与分页日志查询
/// </summary>
public class GoodsViolationService(
    GoodsViolationRepository repository,
    GoodsIndexLock indexLock,
    IOpenSearchService search,
    ILogger<GoodsViolationService> logger) : IScopedDependency
{
    /// <summary>获取违规字典（已按序号排序）</summary>
    public Task<List<ViolationReasonDto>> GetReasonsAsync() => repository.GetReasonsAsync();

    /// <summary>
    /// 校验内容安全服务回流的违规记录，并返回按商品分组的去重原因数组
    /// </summary>
    public static Dictionary<long, string[]> ValidateAndGroup(ReportGoodsViolationItem[]? items)
    {
        // A null array is rejected together with empty or oversized batches; the limit is 1 to
        // 1000 items.
        if (items == null || items.Length is < 1 or > 1000)
            throw new AppException("每次请提供1-1000条违规记录", ResultCode.ValidationError);

        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            // The message uses a 1-based position, so the first bad item is reported as record 1;
            // the whole batch fails before anything is grouped.
            if (item == null || item.GoodsId <= 0
                || string.IsNullOrWhiteSpace(item.Reasons) || item.Reasons.Trim().Length > 100)
                throw new AppException($"第{index + 1}条记录须提供有效商品编号和一个违规原因，原因去除首尾空白后须为1-100个字符",
                    ResultCode.ValidationError);
        }

        // Reasons are trimmed before the ordinal de-duplication. Example: (5,"a "), (5,"a"),
        // (7,"b") gives {5:["a"], 7:["b"]}, while "a" and "A" stay distinct.
        return items.GroupBy(x => x.GoodsId)
            .ToDictionary(x => x.Key, x => x.Select(y => y.Reasons.Trim()).Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// 内容安全回流的自动化闭环：持久化全部违规原因，再从索引删除商品并标记 Status=1，之后查询下架状态。
    /// </summary>
    public async Task<List<ReportGoodsViolationsResult>> ReportAsync(ReportGoodsViolationItem[]? items)
    {
        var grouped = ValidateAndGroup(items);
        // 回流与解除违规共用索引锁，避免删除与恢复交错。
        var lease = await indexLock.AcquireAsync();
        // The lease is disposed only when the method returns, so the lock also covers the final
        // off-shelf query.
        await using var _ = lease;
        // 两阶段处理：先持久化本次回流的完整原因，再从索引删除商品并标记 Status=1。
        var pendingIds = await repository.MergeAsync(grouped);
        if (pendingIds.Length > 0)
        {
            // The index delete runs before the mark, so if it throws, MarkDeletedAsync is skipped.
            // The exception is swallowed so the caller still gets per-goods results.
            try
            {
                await search.DeleteDocumentsAsync(pendingIds);
                await repository.MarkDeletedAsync(pendingIds);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "违规记录已保存，{Count}个商品等待重试下架", pendingIds.Length);
            }
        }

        // Off-shelf state is read back from the repository rather than assumed from the delete, so
        // a failed delete shows in IsOffShelf.
        var offShelfIds = (await repository.GetOffShelfGoodsIdsAsync(grouped.Keys.ToArray())).ToHashSet();
        return grouped.Keys
            .Select(id => new ReportGoodsViolationsResult { GoodsId = id, IsOffShelf = offShelfIds.Contains(id) })
            .ToList();
    }

    // ==================== 违规处理日志 ====================

    /// <summary>写入违规处理日志（一次1-1000条，违规类型数组全部校验存在于字典）</summary>
    public async Task RecordLogsAsync(RecordViolationLogRequest[]? items)
    {
        if (items == null || items.Length is < 1 or > 1000)
            throw new AppException("每次请提供1-1000条违规日志", ResultCode.ValidationError);

        var logs = new GoodsViolationLogEntity[items.Length];
        // One local timestamp is shared by every log in the batch.
        var now = DateTime.Now;
        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            // Action must be one of the three listed values; any invalid item rejects the batch
            // before anything is inserted.
            if (item == null || string.IsNullOrWhiteSpace(item.ShopId) || item.ShopId.Trim().Length > 64
                || item.GoodsId <= 0 || item.ReasonId <= 0
                || item.Action is not (
                    ViolationLogAction.Report or ViolationLogAction.AutoListingExcluded or ViolationLogAction.AutoOffShelf))
                throw new AppException($"第{index + 1}条日志须提供有效店铺编号、商品编号、违规类型和动作（1、2或3）",
                    ResultCode.ValidationError);
            logs[index] = new GoodsViolationLogEntity
            {
                ShopId = item.ShopId.Trim(),
                GoodsId = item.GoodsId,
                ReasonId = item.ReasonId,
                Action = item.Action,
                CreatedTime = now
            };
        }

        // With reason ids 3, 3, 5 the distinct set is [3,5], and the repository must find exactly
        // 2 of them or the batch is refused.
        var reasonIds = logs.Select(x => (uint)x.ReasonId).Distinct().ToArray();
        if (await repository.CountReasonsAsync(reasonIds) != reasonIds.Length)
            throw new AppException("违规类型不存在，请从违规字典中选择", ResultCode.ValidationError);

        await repository.InsertLogsAsync(logs);
    }

    /// <summary>分页查询违规处理日志（按店铺数组、商品ID、id游标过滤）</summary>
    public Task<List<GoodsViolationLogEntity>> GetLogsAsync(string[]? shopIds, long? goodsId, long beforeId, int size)
    {
        // A null goodsId passes this check because a null comparison is false, so it means no
        // goods filter; beforeId 0 is allowed.
        if (shopIds == null || shopIds.Length is < 1 or > 1000
            || shopIds.Any(id => string.IsNullOrWhiteSpace(id) || id.Trim().Length > 64)
            || goodsId <= 0 || beforeId < 0 || size is < 1 or > 200)
            throw new AppException("请提供1-1000个有效商铺编号、有效的商品及分页参数，每页允许1-200条", ResultCode.ValidationError);

        // Shop ids are trimmed and de-duplicated before the query.
        return repository.GetLogsAsync(shopIds.Select(id => id.Trim()).Distinct().ToArray(), goodsId, beforeId, size);
    }

    // ==================== 恢复上架 ====================

    /// <summary>批量查询商品是否存在违规数据，并返回去重、保序的逐项结果。</summary>
    public async Task<List<GoodsViolationStatus>> GetStatusAsync(long[]? ids)
    {
        if (ids == null || ids.Length is < 1 or > 1000 || ids.Any(x => x <= 0))
            throw new AppException("请提供1-1000个正数商品编号", ResultCode.ValidationError);
        // Distinct keeps first-occurrence order, so [4,2,4] yields results for 4 then 2.
        var distinct = ids.Distinct().ToArray();
        var reasonLookup = await repository.GetReasonIdsByGoodsAsync(distinct);
        return distinct.Select(id => new GoodsViolationStatus
        {
            GoodsId = id,
            IsViolation = reasonLookup.Contains(id),
            ReasonIds = reasonLookup[id].ToArray()
        }).ToList();
    }

    // ==================== 数据解除 ====================

    /// <summary>
    /// 批量解除商品的全部违规数据，并在事务外按商品快照恢复索引；恢复前再次复核违规状态。
    /// </summary>
    /// <remarks>数据库已经解除；索引恢复失败仅记录日志，长期残留由后台任务识别。</remarks>
    public async Task<RemoveGoodsViolationsResult> RemoveAsync(long[]? ids)
    {
        if (ids == null || ids.Length is < 1 or > 1000 || ids.Any(x => x <= 0))
            throw new AppException("请提供1-1000个正数商品编号", ResultCode.ValidationError);
        var distinct = ids.Distinct().ToArray();
        var result = new RemoveGoodsViolationsResult();
        // The lock covers only the database removal; the slower index rebuild runs outside it.
        await using (await indexLock.AcquireAsync())
            result.RemovedCount = await repository.RemoveAndScheduleRestoreAsync(distinct);

        var goods = await repository.GetRestorableGoodsAsync(distinct);
        var candidates = goods.Select(x => x.GoodsId).Distinct().ToArray();
        // Goods the repository does not return as restorable are skipped from the start.
        result.SkippedGoodsIds = distinct.Except(candidates).ToArray();
        if (candidates.Length == 0)
            return result;
        try
        {
            var restored = await search.RebuildIndexAsync(goods);
            if (restored.Length > 0)
            {
                // 整批复核防止误回滚：索引构建耗时较长，用户可在解除事务之后再次举报同一商品
                await using var lease = await indexLock.AcquireAsync();
                // The same lock as ReportAsync is taken again, so a report cannot interleave
                // between this check and MarkRestoredAsync. Goods reported during the rebuild may
                // have been written back to the index after the report deleted them, so they are
                // deleted again.
                var blocked = await repository.GetViolationIdsAsync(restored);
                // Example: restored [1,2,3] and blocked [2] deletes 2 from the index again and
                // marks only 1 and 3 as restored.
                if (blocked.Count > 0)
                    await search.DeleteDocumentsAsync(blocked);
                restored = restored.Except(blocked).ToArray();
                if (restored.Length > 0)
                    await repository.MarkRestoredAsync(restored);
            }
            result.RestoredGoodsIds = restored;
            // Skipped is recomputed, so it now also holds goods that were blocked or not rebuilt.
            result.SkippedGoodsIds = distinct.Except(restored).ToArray();
        }
        catch (Exception exception)
        {
            // On failure every candidate is reported as pending and RestoredGoodsIds is left
            // unset; the earlier skipped list stays.
            logger.LogError(exception, "已解除违规，{Count}个商品等待后台任务恢复索引", candidates.Length);
            result.PendingRestoreGoodsIds = candidates;
        }
        return result;
    }

    // ==================== 维护：重新让待删除商品下架 ====================

    /// <summary>维护用：查询指定原因ID对应的商品列表</summary>
    public Task<List<long>> GetGoodsIdsByReasonAsync(uint reasonId, long afterGoodsId = 0, int pageSize = 100)
    {
        // reasonId 0 is rejected; afterGoodsId is a cursor, and 0 starts from the beginning.
        if (reasonId == 0 || afterGoodsId < 0 || pageSize is < 1 or > 1000)
            throw new AppException("原因ID或分页参数无效", ResultCode.ValidationError);
        return repository.GetByReasonAsync(reasonId, afterGoodsId, pageSize);
    }

    /// <summary>维护应用调用：重新删除 Status=1 的待删除商品；首次清理传 false 以包含已标记为已删除的索引。</summary>
    public async Task DeleteViolationIndexesAsync(bool pendingOnly = true)
    {
        var afterId = 0L;
        while (true)
        {
            // The lease is released at the end of each iteration, so other lock users can run
            // between batches.
            await using var _ = await indexLock.AcquireAsync();
            var ids = await repository.GetBatchAsync(afterId, 1000, pendingOnly);
            if (ids.Count == 0)
                return;

            await search.DeleteDocumentsAsync(ids);
            await repository.MarkDeletedAsync(ids.ToArray());
            // The cursor moves to the last id of the batch; the loop ends when a batch comes back
            // empty, and any exception stops it.
            afterId = ids[^1];
        }
    }
}
