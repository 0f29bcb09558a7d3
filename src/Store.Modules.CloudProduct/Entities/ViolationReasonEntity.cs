using FreeSql.DataAnnotations;

namespace Store.Modules.CloudProduct.Entities;

/// <summary>
/// 商品违规维度实体
/// </summary>
[Table(Name = "violation_reason")]
public class ViolationReasonEntity {
    /// <summary>
    /// id
    /// </summary>
    [Column(Name = "id", IsPrimary = true, IsIdentity = true)]
    public uint Id { get; set; }

    /// <summary>
    /// 违规维度名称（如 是游戏 是非卖品 是代写 ...）
    /// </summary>
    [Column(Name = "name", StringLength = 100, IsNullable = false)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 是否违规（false=非违规理由，用于安全核验）
    /// </summary>
    [Column(Name = "is_violation", IsNullable = false)]
    public bool IsViolation { get; set; }
}
