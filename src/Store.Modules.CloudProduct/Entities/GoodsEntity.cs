/*
 * Maps one row of the goods table through FreeSql. A row holds the platform, the platform's goods
 * ID, title, description, thumbnail, four category levels, a price range, sales, status,
 * timestamps and a segmentation flag. The identity key, status, timestamps and segmentation flag
 * are left out of JSON output.
 */
using FreeSql.DataAnnotations;
using System.Text.Json.Serialization;

namespace Store.Modules.CloudProduct.Entities;

[Table(Name = "goods")]
public class GoodsEntity {
    /// <summary>
    /// Database identity key, separate from GoodsId, which the PDD converter reads from the
    /// source's goods_id.
    /// </summary>
    [Column(IsPrimary = true, IsIdentity = true)]
    [JsonIgnore]
    public long Id { get; set; }

    [Column(IsNullable = false)]
    public byte Platform { get; set; }

    /// <summary>
    /// GoodsConverter.Convert rejects an entity whose value here is 0, so every converted row
    /// carries a non-zero ID.
    /// </summary>
    [Column(Name = "goods_id", IsNullable = false)]
    public long GoodsId { get; set; }

    [Column(Name = "title", IsNullable = false, StringLength = 500)]
    public string Title { get; set; } = string.Empty;

    [Column(Name = "description", IsNullable = true)]
    public string? Description { get; set; }

    [Column(Name = "thumb_url", IsNullable = true, StringLength = 512)]
    public string? ThumbUrl { get; set; }

    /// <summary>
    /// The PDD converter stores zero or negative category IDs in these columns as null.
    /// </summary>
    [Column(Name = "cat_id_1", IsNullable = true)]
    public int? CatId1 { get; set; }

    [Column(Name = "cat_id_2", IsNullable = true)]
    public int? CatId2 { get; set; }

    [Column(Name = "cat_id_3", IsNullable = true)]
    public int? CatId3 { get; set; }

    [Column(Name = "cat_id_4", IsNullable = true)]
    public int? CatId4 { get; set; }

    /// <summary>
    /// Either bound can be null when the source data had no usable price.
    /// </summary>
    [Column(Name = "min_price")]
    public long? MinPrice { get; set; }

    [Column(Name = "max_price")]
    public long? MaxPrice { get; set; }

    [Column(Name = "sold_quantity", IsNullable = false)]
    public int SoldQuantity { get; set; }

    /// <summary>
    /// The PDD converter always sets this to 0.
    /// </summary>
    [Column(IsNullable = false)]
    [JsonIgnore]
    public byte Status { get; set; }

    /// <summary>
    /// ServerTime tells FreeSql to fill the value from the database server's UTC time rather than
    /// from the client.
    /// </summary>
    [Column(Name = "createdTime", IsNullable = false, ServerTime = DateTimeKind.Utc)]
    [JsonIgnore]
    public DateTime CreatedTime { get; set; }

    [Column(Name = "updatedTime", IsNullable = false, ServerTime = DateTimeKind.Utc)]
    [JsonIgnore]
    public DateTime UpdatedTime { get; set; }

    [Column(Name = "is_segmented", IsNullable = false)]
    [JsonIgnore]
    public byte IsSegmented { get; set; }
}
