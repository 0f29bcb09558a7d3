using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Dtos;
/// <summary>
/// Pairs a converted entity with the raw text it was made from.
/// </summary>
public class GoodsImportItem {
    /// <summary>
    /// 识别出来的商品实体
    /// </summary>
    public GoodsEntity Goods { get; set; } = null!;

    /// <summary>
    /// 原始解密数据包 (用于后续挂载 RawData 属性)
    /// </summary>
    public string RawData { get; set; } = string.Empty;
}
