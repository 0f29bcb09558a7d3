using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Dtos;

public class GoodsSearchRequest {
    /// <summary>
    /// 搜索关键词（多个关键词用空格分隔）
    /// </summary>
    public string? Title { get; set; } = string.Empty;

    public long? MinPrice { get; set; }
    public long? MaxPrice { get; set; }

    /// <summary>
    /// 一级类目ID
    /// </summary>
    public int? CatId1 { get; set; }

    /// <summary>
    /// 二级类目ID
    /// </summary>
    public int? CatId2 { get; set; }

    /// <summary>
    /// 三级类目ID
    /// </summary>
    public int? CatId3 { get; set; }

    /// <summary>
    /// 四级类目ID
    /// </summary>
    public int? CatId4 { get; set; }

    /// <summary>
    /// 最小销量
    /// </summary>
    public int? MinSoldQuantity { get; set; }

    /// <summary>
    /// 最大销量
    /// </summary>
    public int? MaxSoldQuantity { get; set; }

    /// <summary>
    /// 页码（从 1 开始）
    /// </summary>
    public int PageIndex { get; set; } = 1;

    /// <summary>
    /// 每页条数
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// 平台(1: 拼多多, 2: 淘宝, 3: 京东)
    /// </summary>
    public byte? Platform { get; set; } = null;

    /// <summary>
    /// 排序规则
    /// </summary>
    public string SortBy { get; set; } = nameof(GoodsEntity.CreatedTime);

    /// <summary>
    /// 排序方向 (asc / desc)
    /// </summary>
    public string SortOrder { get; set; } = "desc";
}
