using FreeSql;
using MAX.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Repositorys;

/// <summary>
/// 商品仓储。
/// </summary>
public class GoodsRepository(
    [FromKeyedServices("CloudProductConnection")] IFreeSql fsql)
    : BaseRepository<GoodsEntity>(fsql), IScopedDependency
{
}
