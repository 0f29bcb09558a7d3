using MAX.Core.DependencyInjection;
using Store.Modules.CloudProduct.Dtos;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 用户收藏服务
/// </summary>
public interface IUserFavoritesService : IScopedDependency
{
    /// <summary>
    /// 收藏商品
    /// </summary>
    Task<int> AddFavoritesAsync(AddUserFavoriteRequest request);

    /// <summary>
    /// SaveProductSafety
    /// </summary>
    Task SaveProductSafetyAsync(SaveProductSafetyRequest request);

    /// <summary>
    /// 取消收藏
    /// </summary>
    Task<int> RemoveFavoritesAsync(RemoveUserFavoritesRequest request);

    /// <summary>
    /// 创建分组
    /// </summary>
    Task<bool> CreateGroupAsync(CreateUserFavoriteGroupRequest request);

    /// <summary>
    /// 获取分组列表
    /// </summary>
    Task<List<UserFavoriteGroupDto>> GetGroupsAsync(string userName);

    /// <summary>
    /// 搜索收藏状态
    /// </summary>
    Task<List<bool>> GetFavoriteStatusAsync(UserFavoriteStatusRequest request);

    /// <summary>
    /// 搜索收藏
    /// </summary>
    Task<(List<UserFavoriteItem> Items, long Total)> SearchFavoritesAsync(UserFavoritesSearchRequest request);

    /// <summary>
    /// 重建搜索索引
    /// </summary>
    Task<long> RebuildSearchIndexAsync();
}
