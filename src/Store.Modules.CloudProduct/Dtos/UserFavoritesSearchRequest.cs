using MAX.Framework.Commons;
using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Dtos;

/// <summary>
/// 用户收藏搜索请求。
/// </summary>
/// <remarks>
/// 约定：<br/>
/// 1. <c>UserName</c> 属于鉴权身份，必须由 token 解析后赋值，前端传值一律忽略（Controller 层覆盖）。<br/>
/// 2. <c>SafeStatus</c>：0 = 不限制（默认），1 = 只搜非安全商品，2 = 只搜安全商品。<br/>
/// 3. 条件组合规则：Platform 与其他字段可自由组合；GroupId 与 GroupName 是"二选一"（有 Id 时优先 Id，无 Id 时用 Name 模糊匹配）。<br/>
/// 4. 数值范围字段（Price/SoldQuantity）均为闭区间。<br/>
/// 5. SortBy 取值：CreatedTimeDesc（默认）、CreatedTimeAsc。
/// </remarks>
public class UserFavoritesSearchRequest
{
    /// <summary>
    /// 鉴权用户名。由 Controller 从 token 解析后写入，前端请求体中的该字段会被覆盖。
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// 安全状态过滤。0=不限制，1=只搜非安全，2=只搜安全。
    /// </summary>
    public int SafeStatus { get; set; } = 0;

    /// <summary>
    /// 标题关键词，分词模糊匹配（match）。
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// 分组 ID，精确匹配。与 GroupName 二选一，有 Id 优先。
    /// </summary>
    public int? GroupId { get; set; }

    /// <summary>
    /// 分组名称，分词模糊匹配（match）。GroupId 为空时启用。
    /// </summary>
    public string? GroupName { get; set; }

    /// <summary>
    /// 最低价格（分）。
    /// </summary>
    public long? MinPrice { get; set; }

    /// <summary>
    /// 最高价格（分）。
    /// </summary>
    public long? MaxPrice { get; set; }

    /// <summary>
    /// 一级分类ID，精确匹配 cat_id_1。二级分类不传时启用。
    /// </summary>
    public int? CatId1 { get; set; }

    /// <summary>
    /// 二级分类ID，精确匹配 cat_id_2。三级分类不传时启用，需要先选择一级分类。
    /// </summary>
    public int? CatId2 { get; set; }

    /// <summary>
    /// 三级分类ID，精确匹配 cat_id_3。四级分类不传时启用，需要先选择一二级分类。
    /// </summary>
    public int? CatId3 { get; set; }

    /// <summary>
    /// 四级分类ID，精确匹配 cat_id_4，需要先选择一二三级分类。
    /// </summary>
    public int? CatId4 { get; set; }

    /// <summary>
    /// 最低销量。
    /// </summary>
    public int? MinSoldQuantity { get; set; }

    /// <summary>
    /// 最高销量。
    /// </summary>
    public int? MaxSoldQuantity { get; set; }

    /// <summary>
    /// 平台类型筛选：0=淘宝，1=天猫，2=京东，3=拼多多，4=唯品会。为空表示不限。
    /// </summary>
    public byte? Platform { get; set; }

    /// <summary>
    /// 页码（从 1 开始）。
    /// </summary>
    public int PageIndex { get; set; } = 1;

    /// <summary>
    /// 每页条数。
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// 排序方式：CreatedTimeDesc（默认）、CreatedTimeAsc。
    /// </summary>
    public string SortBy { get; set; } = "CreatedTimeDesc";
}
