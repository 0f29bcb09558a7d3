/*
 * Maps one favorite row that links a user, a group ID and a goods ID, with a nullable safety
 * verdict and a creation time.
 */
using FreeSql.DataAnnotations;
using System.Text.Json.Serialization;

namespace Store.Modules.CloudProduct.Entities;

[Table(Name = "user_goods_favorites")]
public class UserGoodsFavoriteEntity {
    [Column(Name = "id", IsPrimary = true, IsIdentity = true)]
    [JsonIgnore]
    public long Id { get; set; }

    [Column(Name = "user_name", IsNullable = false, StringLength = 50)]
    public string UserName { get; set; } = string.Empty;

    [Column(Name = "group_id", IsNullable = false)]
    public int GroupId { get; set; }

    [Column(Name = "goods_id", IsNullable = false)]
    public long GoodsId { get; set; }

    /// <summary>
    /// Null means the goods has not been checked; true and false carry the verdict, as
    /// UserFavoriteItem.IsSafe documents.
    /// </summary>
    [Column(Name = "is_safe", IsNullable = true)]
    public bool? IsSafe { get; set; }

    [Column(Name = "created_at", IsNullable = false)]
    public DateTime CreatedAt { get; set; }
}
