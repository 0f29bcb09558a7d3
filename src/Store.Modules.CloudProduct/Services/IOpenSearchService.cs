using MAX.Core.DependencyInjection;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// OpenSearch服务
/// </summary>
public interface IOpenSearchService : ISingletonDependency
{
    /// <summary>
    /// 检查索引是否存在
    /// </summary>
    Task<bool> IndexExistsAsync();

    /// <summary>
    /// 创建索引及映射
    /// </summary>
    Task<bool> CreateIndexAsync();

    /// <summary>
    /// 清除索引
    /// </summary>
    Task<bool> ClearIndexAsync();

    /// <summary>
    /// 删除索引
    /// </summary>
    Task DeleteIndexAsync();

    /// <summary>
    /// 单条文档新增、更新
    /// </summary>
    Task AddDocumentAsync(GoodsSearchDocument document);

    /// <summary>
    /// 批量写入商品索引
    /// </summary>
    Task<long[]> BulkIndexGoodsAsync(IEnumerable<GoodsSearchDocument> documents);

    /// <summary>
    /// 批量删除商品索引
    /// </summary>
    Task DeleteDocumentsAsync(IEnumerable<long> ids);

    /// <summary>
    /// 搜索商品
    /// </summary>
    Task<(long Total, List<GoodsSearchDocument> Items)> SearchByTitleAsync(GoodsSearchRequest request, GoodsSearchSortBy sortBy = GoodsSearchSortBy.Relevance);

    /// <summary>
    /// 获取索引状态
    /// </summary>
    Task<OpenSearchStatusDto> GetStatusAsync();

    /// <summary>
    /// 刷新索引
    /// 使最近索引的数据可以被搜索
    /// </summary>
    Task RefreshIndexAsync();

    /// <summary>
    /// 统计索引文档数量
    /// </summary>
    Task<long> CountDocumentsAsync();

    /// <summary>
    /// 重建全部索引
    /// </summary>
    Task<long[]> RebuildIndexAsync(IEnumerable<GoodsEntity> goodsList);
    /// <summary>
    /// This checks whether the existing index mapping has all expected fields, like the favorites
    /// index check. The interface is marked ISingletonDependency, so one instance serves every
    /// request. Any state an implementation keeps must therefore handle concurrent calls.
    /// </summary>
    Task<bool> IsIndexMappingHealthyAsync();
}
