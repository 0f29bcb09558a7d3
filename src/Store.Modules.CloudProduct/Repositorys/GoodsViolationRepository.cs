/*
 * Stores goods violation records, the catalogue of violation reasons and violation logs, all
 * through the keyed CloudProductConnection database. MergeAsync turns per-goods lists of reason
 * names into reason rows and violation rows, and MarkDeletedAsync flags those rows as
 * index-deleted. RemoveAndScheduleRestoreAsync deletes violation rows and sets IsSegmented to 0 on
 * Status 0 goods. MarkRestoredAsync later sets IsSegmented back to 1 on the same kind of goods.
 * The multi-step writes each run in their own unit of work, so their steps are saved together at
 * Commit.
 */
using FreeSql;
using MAX.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Store.Modules.CloudProduct.Repositorys;

/// <summary>
/// 商品违规检索仓储。
/// </summary>
public class GoodsViolationRepository(
    [FromKeyedServices("CloudProductConnection")]
    IFreeSql fsql) : BaseRepository<GoodsViolationEntity>(fsql), IScopedDependency
{
    /// <summary>
    /// 获取违规原因。
    /// </summary>
    public Task<List<ViolationReasonDto>> GetReasonsAsync()
        => Orm.Select<ViolationReasonEntity>()
            .OrderBy(x => x.Id)
            .ToListAsync(x => new ViolationReasonDto
            {
                Id = x.Id,
                Name = x.Name,
                IsViolation = x.IsViolation
            });

    /// <summary>
    /// 获取可以查询到违规的商品 Id。
    /// </summary>
    public Task<List<long>> GetViolationIdsAsync(long[] ids)
        => Select
            .Where(x => ids.Contains(x.GoodsId))
            .Distinct()
            .ToListAsync(x => x.GoodsId);

    /// <summary>
    /// 批量获取商品已存在的违规原因。
    /// </summary>
    public async Task<ILookup<long, int>> GetReasonIdsByGoodsAsync(long[] ids)
    {
        // Only the two columns are projected, because the lookup needs nothing else.
        var items = await Select
            .Where(x => ids.Contains(x.GoodsId))
            .ToListAsync(x => new { x.GoodsId, x.ReasonId });
        // The checked cast throws an OverflowException if a ReasonId is above int.MaxValue. Goods
        // with no rows give an empty sequence from the lookup. For example, rows (5,2) and (5,3)
        // give lookup[5] = {2,3}.
        return items.ToLookup(x => x.GoodsId, x => checked((int)x.ReasonId));
    }

    /// <summary>
    /// 获取已下架的商品 Id。
    /// </summary>
    public async Task<List<long>> GetOffShelfGoodsIdsAsync(long[] ids)
    {
        // Whole rows are loaded and then grouped in memory, because the all-deleted test runs
        // across every row of a goods.
        var records = await Select
            .Where(x => ids.Contains(x.GoodsId))
            .ToListAsync();
        // A goods is returned only if every one of its rows is index-deleted. Goods 7 with flags
        // true and false is left out. Ids with no rows form no group, so they are never returned.
        return records
            .GroupBy(x => x.GoodsId)
            .Where(x => x.All(row => row.IsIndexDeleted))
            .Select(x => x.Key)
            .ToList();
    }

    /// <summary>
    /// 删除索引，并将对应商品标记为待恢复。
    /// </summary>
    public async Task<int> RemoveAndScheduleRestoreAsync(long[] ids)
    {
        // The read, the delete and the update share this unit, so they are saved together only
        // when Commit runs.
        using var unit = Orm.CreateUnitOfWork();
        var violations = unit.GetRepository<GoodsViolationEntity>();
        var goods = unit.GetRepository<GoodsEntity>();
        // The ids are read before the delete, so the count is of distinct goods that had rows, not
        // of the ids passed. Passing [1,2,3] when only 1 and 3 have rows returns 2.
        var removedIds = await violations.Select
            .Where(x => ids.Contains(x.GoodsId))
            .Distinct()
            .ToListAsync(x => x.GoodsId);
        await violations.DeleteAsync(x => ids.Contains(x.GoodsId));
        // Only goods with Status 0 get IsSegmented 0. Other goods are left as they are.
        await goods.UpdateDiy
            .Set(x => x.IsSegmented, (byte)0)
            .Where(x => ids.Contains(x.GoodsId) && x.Status == 0)
            .ExecuteAffrowsAsync();
        unit.Commit();
        return removedIds.Count;
    }

    /// <summary>
    /// 获取待恢复检索的商品。
    /// </summary>
    public Task<List<GoodsEntity>> GetRestorableGoodsAsync(long[] ids)
        => Orm.Select<GoodsEntity>()
            .Where(x => ids.Contains(x.GoodsId) && x.Status == 0)
            .ToListAsync();

    /// <summary>
    /// 将已恢复检索的商品标记为已检索。
    /// </summary>
    public Task<int> MarkRestoredAsync(long[] ids)
        => Orm.Update<GoodsEntity>()
            .Set(x => x.IsSegmented, (byte)1)
            .Where(x => ids.Contains(x.GoodsId) && x.Status == 0)
            .ExecuteAffrowsAsync();

    /// <summary>
    /// 合并检索结果，并返回写入了违规记录的商品 Id。
    /// </summary>
    public async Task<long[]> MergeAsync(Dictionary<long, string[]> items)
    {
        using var unit = Orm.CreateUnitOfWork();
        var repository = unit.GetRepository<GoodsViolationEntity>();
        var reasonRepository = unit.GetRepository<ViolationReasonEntity>();
        // The ordinal comparer matches the ordinal Distinct below, so Add never sees the same name
        // twice.
        var reasonsByName = new Dictionary<string, ViolationReasonEntity>(StringComparer.Ordinal);
        foreach (var name in items.Values.SelectMany(x => x).Distinct(StringComparer.Ordinal))
        {
            var reason = await reasonRepository.Select.Where(x => x.Name == name).FirstAsync();
            // A name not found is inserted with IsViolation false. It therefore cannot be accepted
            // in this call, or later ones, until its IsViolation is true.
            reason ??= await reasonRepository.InsertAsync(new ViolationReasonEntity
            {
                Name = name,
                IsViolation = false
            });
            reasonsByName.Add(name, reason);
        }
        var ids = items.Keys.ToArray();
        // Existing rows for all goods are loaded in one query. The lookup gives an empty group for
        // goods that have none.
        var existing = (await repository.Select
            .Where(x => ids.Contains(x.GoodsId))
            .ToListAsync()).ToLookup(x => x.GoodsId);
        // One local timestamp is shared by every row written in this call.
        var now = DateTime.Now;
        var recordedIds = new List<long>();
        foreach (var (goodsId, reasons) in items)
        {
            // The Name == name check is an ordinal C# comparison. A reason that the database
            // lookup matched but whose stored name differs ordinally is dropped. For example,
            // ["A","B","A"], with A a violation of Id 4 and B not, gives [4].
            var accepted = reasons.Where(name => reasonsByName[name].IsViolation && reasonsByName[name].Name == name)
                .Select(name => reasonsByName[name].Id)
                .Distinct()
                .ToArray();
            if (accepted.Length == 0) continue;

            var rows = existing[goodsId].ToArray();
            var previous = rows.Select(x => x.ReasonId).ToHashSet();
            var added = accepted.Where(x => !previous.Contains(x)).ToArray();
            // The goods is skipped when it has no new reason and all its rows are deleted. Rows {4
            // deleted} with accepted [4] is skipped. Rows {4 active} goes on, and its row is saved
            // again with a new time.
            if (added.Length == 0 && rows.All(x => x.IsIndexDeleted)) continue;
            // The deletion flag is cleared on every existing row, including reasons not named in
            // this batch.
            foreach (var row in rows)
            {
                row.IsIndexDeleted = false;
                row.UpdatedTime = now;
                await repository.UpdateAsync(row);
            }
            foreach (var reasonId in added)
            {
                await repository.InsertAsync(new GoodsViolationEntity
                {
                    GoodsId = goodsId,
                    ReasonId = reasonId,
                    IsIndexDeleted = false,
                    CreatedTime = now,
                    UpdatedTime = now
                });
            }
            // Each goods id is added at most once, because the loop runs once per dictionary key.
            recordedIds.Add(goodsId);
        }
        // The whole batch is saved in a single commit.
        unit.Commit();
        return recordedIds.ToArray();
    }

    /// <summary>
    /// 统计给定 Id 中存在的违规原因数量。
    /// </summary>
    public Task<long> CountReasonsAsync(uint[] ids)
        => Orm.Select<ViolationReasonEntity>().Where(x => ids.Contains(x.Id)).CountAsync();

    /// <summary>
    /// 保存商品违规日志。
    /// </summary>
    public async Task InsertLogsAsync(GoodsViolationLogEntity[] logs)
    {
        using var unit = Orm.CreateUnitOfWork();
        // All logs are sent in one batch insert, which is saved only by the Commit below.
        await unit.GetRepository<GoodsViolationLogEntity>().InsertAsync(logs);
        unit.Commit();
    }

    /// <summary>
    /// 按店铺和可选商品编号查日志。
    /// </summary>
    public Task<List<GoodsViolationLogEntity>> GetLogsAsync(
        string[] shopIds,
        long? goodsId,
        long beforeId,
        int size)
        => Orm.Select<GoodsViolationLogEntity>()
            .Where(x => shopIds.Contains(x.ShopId))
            .WhereIf(goodsId.HasValue, x => x.GoodsId == goodsId)
            .WhereIf(beforeId > 0, x => x.Id < beforeId)
            .OrderByDescending(x => x.Id)
            .Limit(size)
            .ToListAsync();

    /// <summary>
    /// 标记商品违规索引已删除。
    /// </summary>
    public Task<int> MarkDeletedAsync(long[] ids)
        => Orm.Update<GoodsViolationEntity>()
            .Set(x => x.IsIndexDeleted, true)
            .Set(x => x.UpdatedTime, DateTime.Now)
            .Where(x => ids.Contains(x.GoodsId))
            .ExecuteAffrowsAsync();

    /// <summary>
    /// 按商品编号顺序获取一批索引商品编号。
    /// </summary>
    public Task<List<long>> GetBatchAsync(long afterId, int size, bool pendingOnly)
        => Select.Where(x => x.GoodsId > afterId)
            .WhereIf(pendingOnly, x => !x.IsIndexDeleted)
            .Distinct()
            .OrderBy(x => x.GoodsId)
            .Limit(size)
            .ToListAsync(x => x.GoodsId);

    /// <summary>
    /// 按违规原因查商品。
    /// </summary>
    public Task<List<long>> GetByReasonAsync(uint reasonId, long afterId, int size)
        => Select.Where(x => x.ReasonId == reasonId)
            .Where(x => x.GoodsId > afterId)
            .OrderBy(x => x.GoodsId)
            .Limit(size)
            .ToListAsync(x => x.GoodsId);
}
