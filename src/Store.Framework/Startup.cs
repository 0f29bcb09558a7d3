/*
 * Registers a MySQL IFreeSql singleton under the key KJDDB, built from the CYDARIOConnection
 * connection string with the ADO connection pool.
 */
using MAX.Core.DependencyInjection;
using MAX.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FreeSql;

namespace Store.Framework;

public class Startup : IStartup, IDependencyRegistrar, IPriority
{
    public int Priority { get => int.MaxValue - 1; }

    public void Initialize()
    {

    }

    public void Register(IServiceRegistrar registrar)
    {
        // Runs when the singleton is first resolved; cs! only silences the compiler's null
        // warning.
        Func<IServiceProvider, IFreeSql> CYDARIOFsqlFactory = r =>
        {
            var cs = r.GetRequiredService<IConfiguration>().GetConnectionString("CYDARIOConnection");
            return new FreeSqlBuilder()
                .UseConnectionString(FreeSql.DataType.MySql, cs!)
                .UseAdoConnectionPool(true)
                .Build();
        };

        
        // SqlRepository requests this key, so the two strings must match.
        registrar.RegisterSingleton<IFreeSql>("KJDDB", (s, k) => CYDARIOFsqlFactory(s));
    }

    public void Start(IServiceProvider serviceProvider)
    {

    }
}
