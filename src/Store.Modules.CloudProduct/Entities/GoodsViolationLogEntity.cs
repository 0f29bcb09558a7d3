/*
 * Maps one row of goods_violation_log: an action taken on a goods item for a reason ID, with an
 * optional shop ID, an identity key and a creation time.
 */
using FreeSql.DataAnnotations;
using Store.Modules.CloudProduct.Dtos;

namespace Store.Modules.CloudProduct.Entities;

/// <summary>
/// 商品违规操作日志
/// </summary>
[Table(Name = "goods_violation_log")]
public class GoodsViolationLogEntity {
    [Column(Name = "id", IsPrimary = true, IsIdentity = true)]
    public long Id { get; set; }

    [Column(Name = "shop_id", StringLength = 64)]
    public string? ShopId { get; set; }      // 商家UID，可为 null

    [Column(Name = "goods_id")]
    public long GoodsId { get; set; }

    [Column(Name = "reason_id")]
    public int ReasonId { get; set; }

    /// <summary>
    /// MapType stores the enum as its Int32 value instead of its name.
    /// </summary>
    [Column(Name = "action", MapType = typeof(Int32))]
    public ViolationLogAction Action { get; set; }

    [Column(Name = "created_time")]
    public DateTime CreatedTime { get; set; }
}
