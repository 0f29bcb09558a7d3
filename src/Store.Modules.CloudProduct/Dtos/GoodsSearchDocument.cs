using OpenSearch.Client;
using System;

namespace Store.Modules.CloudProduct.Dtos;
public class GoodsSearchDocument {
    /// <summary>
    /// These attribute names set the index field mapping, so renaming one needs a new mapping or
    /// reindex.
    /// </summary>
    [Number(NumberType.Byte, Name = "platform")]
    public byte Platform { get; set; }

    [Number(NumberType.Long, Name = "id")]
    public long Id { get; set; }

    /// <summary>
    /// 商品标题（使用 ik_max_word 索引、ik_smart 查询的中文分词字段）
    /// </summary>
    [Text(Name = "title", Analyzer = "ik_max_word", SearchAnalyzer = "ik_smart")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// 商品缩略图 URL
    /// </summary>
    [Text(Name = "thumbUrl")]
    public string ThumbUrl { get; set; } = string.Empty;

    /// <summary>
    /// 一级类目 ID
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_1")]
    public int? CatId1 { get; set; }

    /// <summary>
    /// 二级类目 ID
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_2")]
    public int? CatId2 { get; set; }

    /// <summary>
    /// 三级类目 ID
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_3")]
    public int? CatId3 { get; set; }

    /// <summary>
    /// 四级类目 ID
    /// </summary>
    [Number(NumberType.Integer, Name = "cat_id_4")]
    public int? CatId4 { get; set; }

    /// <summary>
    /// 最低到手价（单位：分）
    /// </summary>
    [Number(NumberType.Long, Name = "min_price")]
    public long? MinPrice { get; set; }

    /// <summary>
    /// 商品累计销量
    /// </summary>
    [Number(NumberType.Integer, Name = "sold_quantity")]
    public int SoldQuantity { get; set; }

    /// <summary>
    /// Null categories and prices print as empty slots, for example "Cat=(1,,,)".
    /// </summary>
    public override string ToString() =>
        $"[Id={Id}] Title={Title} Cat=({CatId1},{CatId2},{CatId3},{CatId4}) Price={MinPrice} Sold={SoldQuantity}";
}
