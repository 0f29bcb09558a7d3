/*
 * Carries one goods ID, shop ID, reason ID and action for a violation log entry.
 */
namespace Store.Modules.CloudProduct.Dtos;

public sealed class RecordViolationLogRequest {
    public long GoodsId { get; set; }
    public string ShopId { get; set; } = string.Empty;
    public int ReasonId { get; set; }
    public ViolationLogAction Action { get; set; }
}
