/*
 * Maps one favorite group row: a user's named group with an identity key that is hidden from JSON.
 * User names are capped at 50 characters and group names at 255.
 */
using FreeSql.DataAnnotations;
using System.Text.Json.Serialization;

namespace Store.Modules.CloudProduct.Entities;

[Table(Name = "user_goods_favorites_group")]
public class UserGoodsFavoriteGroupEntity {
    [Column(Name = "id", IsPrimary = true, IsIdentity = true)]
    [JsonIgnore]
    public long Id { get; set; }

    [Column(Name = "user_name", IsNullable = false, StringLength = 50)]
    public string UserName { get; set; } = string.Empty;

    [Column(Name = "group_name", IsNullable = false, StringLength = 255)]
    public string GroupName { get; set; } = string.Empty;
}
