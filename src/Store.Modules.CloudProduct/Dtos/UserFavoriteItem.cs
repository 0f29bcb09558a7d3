/*
 * Flattens one favorite record for display, with its group name and the goods' title, platform,
 * thumbnail, category IDs, price, sales and safety verdict.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class UserFavoriteItem {
    /// <summary>
    /// This is the ID of the favorite record itself, while GoodsId identifies the goods it points
    /// to.
    /// </summary>
    public long Id { get; set; }
    public string UserName { get; set; } = string.Empty;

    public int GroupId { get; set; }
    public string GroupName { get; set; } = string.Empty;

    public long GoodsId { get; set; }
    public string Title { get; set; } = string.Empty;
    public byte Platform { get; set; }
    public string? ThumbUrl { get; set; }
    public int? CatId1 { get; set; }
    public int? CatId2 { get; set; }
    public int? CatId3 { get; set; }
    public int? CatId4 { get; set; }
    public long? MinPrice { get; set; }
    public int SoldQuantity { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>true=核验安心, false=存在问题, null=未核验</summary>
    public bool? IsSafe { get; set; }
}
