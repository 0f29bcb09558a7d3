namespace Store.Modules.CloudProduct.Dtos;

/// <summary>
/// 批量查询商品是否被当前用户收藏过的请求参数。
/// </summary>
public class UserFavoriteStatusRequest
{
    /// <summary>
    /// 当前用户名。该值来自鉴权 token，Controller 会覆盖请求体中的值。
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// 需要查询收藏状态的商品 ID 列表。
    /// </summary>
    public System.Collections.Generic.List<long> GoodsIds { get; set; } = new();
}
