namespace Store.Modules.CloudProduct.Dtos;

/// <summary>
/// FavoriteCount is a long here.
/// </summary>
public class UserFavoriteGroupDto {
    /// <summary>
    /// 分组记录主键 ID
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 用户名
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// 分组名称
    /// </summary>
    public string GroupName { get; set; } = string.Empty;

    /// <summary>
    /// 分组下当前已收藏的商品总数
    /// </summary>
    public long FavoriteCount { get; set; }
}
