using MAX.Core.DependencyInjection;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 商品主服务
/// </summary>
public interface IGoodsService : IScopedDependency
{
    /// <summary>
    /// 搜索商品
    /// </summary>
    Task<(List<GoodsEntity> Items, long Total)> SearchGoodsAsync(GoodsSearchRequest request);

    /// <summary>
    /// 导入商品
    /// </summary>
    Task<GoodsImportResult> ImportGoodsAsync(IEnumerable<GoodsImportItem> items);

    /// <summary>
    /// 删除商品
    /// </summary>
    Task<int> DeleteGoodsAsync(IEnumerable<long> ids);

    /// <summary>
    /// 重建检索索引
    /// </summary>
    Task<long> RebuildSearchIndexAsync(IEnumerable<long>? ids = null);

    /// <summary>
    /// 根据GoodsId获取商品
    /// </summary>
    Task<List<GoodsEntity>> GetGoodsByGoodsIdsAsync(IEnumerable<long> goodsIds);

    /// <summary>
    /// 索引待建立的商品
    /// </summary>
    Task<int> IndexPendingGoodsAsync(int batchSize);

    /// <summary>
    /// 更新Thumb设置
    /// </summary>
    Task<int> UpdateThumbUrlAsync(IEnumerable<GoodsEntity> goodsList);
}
