using FreeSql;
using MAX.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Repositorys;

/// <summary>
/// 收藏分组仓储。
/// </summary>
public class UserGoodsFavoriteGroupRepository(
    [FromKeyedServices("CloudProductConnection")] IFreeSql fsql)
    : BaseRepository<UserGoodsFavoriteGroupEntity>(fsql), IScopedDependency
{
}
