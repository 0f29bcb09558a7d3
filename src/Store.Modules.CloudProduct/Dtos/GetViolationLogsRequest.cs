/*
 * Filters violation log queries by an optional goods ID and by shop IDs, with a BeforeId value and
 * a Size that defaults to 50.
 */
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Dtos;

public sealed class GetViolationLogsRequest {
    public long? GoodsId { get; set; }
    public string[] ShopIds { get; set; } = Array.Empty<string>();
    public long BeforeId { get; set; }
    public int Size { get; set; } = 50;
}
