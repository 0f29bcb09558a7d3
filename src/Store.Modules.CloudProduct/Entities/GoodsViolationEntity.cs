using FreeSql.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Entities;

/// <summary>
/// 商品违规原因关联实体
/// </summary>
[Table(Name = "goods_violation")]
public class GoodsViolationEntity {
    /// <summary>
    /// 商品ID（外键）
    /// </summary>
    [Column(Name = "goods_id", IsPrimary = true)]
    public long GoodsId { get; set; }

    /// <summary>
    /// 维度ID（外键）
    /// </summary>
    [Column(Name = "reason_id", IsPrimary = true, IsNullable = false)]
    public uint ReasonId { get; set; }

    /// <summary>
    /// 是否已从索引中删除（true: 已删除且未还原，false: 未删除或已还原）
    /// </summary>
    [Column(Name = "is_index_deleted")]
    public bool IsIndexDeleted { get; set; }

    /// <summary>
    /// 切割首次创建时间
    /// </summary>
    [Column(Name = "created_time")]
    public DateTime CreatedTime { get; set; }

    /// <summary>
    /// 切割最后一次更新时间
    /// </summary>
    [Column(Name = "updated_time")]
    public DateTime UpdatedTime { get; set; }
}
