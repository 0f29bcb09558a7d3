using MAX.Core.DependencyInjection;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 用户收藏索引服务
/// </summary>
public interface IUserFavoritesIndexService : ISingletonDependency
{
    /// <summary>
    /// 检查索引是否存在
    /// </summary>
    Task<bool> IndexExistsAsync();

    /// <summary>
    /// 检查索引字段是否完整
    /// </summary>
    Task<bool> IsIndexMappingHealthyAsync();

    /// <summary>
    /// 创建索引及映射
    /// </summary>
    Task<bool> CreateIndexAsync();
    /// <summary>
    /// 清除索引
    /// </summary>
    Task<bool> ClearIndexAsync();

    /// <summary>
    /// 索引收藏文档
    /// </summary>
    Task IndexDocumentsAsync(IEnumerable<UserFavoritesSearchDocument> documents);

    /// <summary>
    /// 更新商品是否安全
    /// </summary>
    Task UpdateSafetyAsync(string documentId, bool isSafe);
    /// <summary>
    /// 删除收藏文档
    /// </summary>
    Task DeleteDocumentsAsync(IEnumerable<string> documentIds);

    /// <summary>
    /// 统计文档数量
    /// </summary>
    Task<long> CountDocumentsAsync();

    /// <summary>
    /// 搜索用户收藏
    /// </summary>
    Task<(long Total, List<UserFavoritesSearchDocument> Items)> SearchAsync(UserFavoritesSearchRequest request, UserFavoritesSortBy sortBy);
}
