using OpenSearch.Client;

namespace Store.Modules.CloudProduct.Dtos;

/// <summary>
/// 用户收藏夹在 OpenSearch 中的索引文档。
/// </summary>
/// <remarks>
/// 索引原则：<br/>
/// 1. 只索引检索/排序/过滤需要的字段，完整原始数据仍保留在 RawData 与数据库。<br/>
/// 2. IsRemove=true 或 CloudGoodsEntity.IsRemove=true 会从索引中删除；GroupId=0（全部）不索引，用户取消收藏时同样从索引中删除。<br/>
/// 3. CatId 为扁平字段（CatId1~CatId4），方便精确过滤；Category 保留中文字符串，不做过滤。<br/>
/// 4. Platform 用 byte（1 字节），0=淘宝、1=天猫、2=京东、3=拼多多、4=唯品会。<br/>
/// 5. 主键格式：{UserName}:{GoodsId}，保证全局唯一且具备业务含义。
/// </remarks>
public class UserFavoritesSearchDocument
{
    /// <summary>
    /// 商品是否合法（安全商品）。
    /// </summary>
    [Boolean(Name = "is_safe")]
    public bool? IsSafe { get; set; }

    /// <summary>
    /// 文档主键，格式：{userName}:{goodsId}。
    /// </summary>
    [Keyword(Name = "id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 收藏 ID（收藏记录主键）。
    /// </summary>
    [Number(NumberType.Long, Name = "fav_id")]
    public long FavId { get; set; }

    /// <summary>
    /// 用户名（关注者）。
    /// </summary>
    [Keyword(Name = "user_name")]
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// 收藏分组 ID。
    /// </summary>
    [Number(NumberType.Integer, Name = "group_id")]
    public int GroupId { get; set; }

    /// <summary>
    /// 收藏分组名称。
    /// </summary>
    [Keyword(Name = "group_name")]
    public string GroupName { get; set; } = string.Empty;

    /// <summary>
    /// 商品 ID。
    /// </summary>
    [Number(NumberType.Long, Name = "goods_id")]
    public long GoodsId { get; set; }

    /// <summary>
    /// 商品标题。
    /// </summary>
    [Text(Name = "title", Analyzer = "ik_max_word",
        SearchAnalyzer = "ik_smart")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// 商品平台：0=淘宝、1=天猫、2=京东、3=拼多多、4=唯品会。
    /// </summary>
    [Number(NumberType.Byte, Name = "platform")]
    public byte Platform { get; set; }

    /// <summary>
    /// 缩略图 URL。
    /// </summary>
    [Text(Name = "thumb_url")]
    public string ThumbUrl { get; set; }

    /// <summary>
    /// 一级分类 ID。
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_1")]
    public int? CatId1 { get; set; }

    /// <summary>
    /// 二级分类 ID。
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_2")]
    public int? CatId2 { get; set; }

    /// <summary>
    /// 三级分类 ID。
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_3")]
    public int? CatId3 { get; set; }

    /// <summary>
    /// 四级分类 ID。
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_4")]
    public int? CatId4 { get; set; }

    /// <summary>
    /// 最低价格（分）。
    /// </summary>
    [Number(NumberType.Long, Name = "min_price")]
    public long? MinPrice { get; set; }

    /// <summary>
    /// 销售数量。
    /// </summary>
    [Number(NumberType.Integer, Name = "sold_quantity")]
    public int SoldQuantity { get; set; }

    /// <summary>
    /// 收藏时间。
    /// </summary>
    [Date(Name = "created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 唯一标识符，格式为"用户名:商品ID"。
    /// </summary>
    public static string BuildId(string userName, long goodsId) => $"{userName}:{goodsId}";

    /// <summary>
    /// 文档字符串展示。
    /// </summary>
    public override string ToString()
        => $"[Id={Id}] User={UserName} Goods={GoodsId} Group={GroupId}({GroupName}) Title={Title} Price={MinPrice} Sold={SoldQuantity}";
}
