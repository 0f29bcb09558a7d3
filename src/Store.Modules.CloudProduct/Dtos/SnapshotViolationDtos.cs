/*
 * Reports one goods item's violation flag with its reason IDs. It also reports the outcome of
 * removing violations: a removed count and goods IDs split into restored, pending-restore and
 * skipped lists.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class GoodsViolationStatus {
    public long GoodsId { get; set; }

    public bool IsViolation { get; set; }

    public int[] ReasonIds { get; set; } = Array.Empty<int>();
}

public class RemoveGoodsViolationsResult {
    public int RemovedCount { get; set; }

    public long[] RestoredGoodsIds { get; set; } = Array.Empty<long>();

    public long[] PendingRestoreGoodsIds { get; set; } = Array.Empty<long>();

    public long[] SkippedGoodsIds { get; set; } = Array.Empty<long>();
}
