/*
 * Registers a single application-wide IFreeSql for MySQL, built on first resolution from the
 * DefaultConnection connection string, with the ADO connection pool enabled.
 */
using FreeSql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MAX.Framework.DependencyInjection;

public static class FreeSqlDB
{
    public static IServiceCollection AddFreeSqlDB(this IServiceCollection services)
    {
        services.AddSingleton<IFreeSql>(r =>
        {
            var connectionString = r.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection");
            return new FreeSqlBuilder()
                .UseConnectionString(DataType.MySql, connectionString!)
                .UseAdoConnectionPool(true)
                .Build();
        });
        return services;
    }
}
