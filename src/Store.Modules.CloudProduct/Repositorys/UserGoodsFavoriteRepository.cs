using FreeSql;
using MAX.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Repositorys;

/// <summary>
/// 收藏关系仓储。
/// </summary>
public class UserGoodsFavoriteRepository(
    [FromKeyedServices("CloudProductConnection")] IFreeSql fsql)
    : BaseRepository<UserGoodsFavoriteEntity>(fsql), IScopedDependency
{
}
