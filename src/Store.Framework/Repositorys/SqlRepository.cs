/*
 * Repository for User rows, bound to the IFreeSql instance registered under the key KJDDB.
 */
using MAX.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using FreeSql;
using Store.Framework.Models;

namespace Store.Framework.Repositorys;

public class SqlRepository : WxRepository<User>, IScopedDependency
{
    public SqlRepository([FromKeyedServices("KJDDB")] IFreeSql fsql) : base(fsql) { }
}
