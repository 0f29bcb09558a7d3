/*
 * Wires Hangfire into the host. AddStoreHangfire checks the required configuration and registers a
 * FreeSql instance under the key HangfireConnection. It then configures Hangfire to use MySQL
 * storage with tables prefixed Hangfire_, starts a background job server, and registers dashboard
 * options protected by basic authentication. This keyed instance is separate from any unkeyed
 * IFreeSql the application registers. UseStoreHangfire depends on AddStoreHangfire having run,
 * because it resolves those DashboardOptions from the container and mounts the dashboard at
 * /hangfire.
 */
using FreeSql;
using Hangfire;
using Hangfire.MySql;
using HangfireBasicAuthenticationFilter;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

namespace MAX.Framework.DependencyInjection;

public static class HangfireServiceCollectionExtensions
{
    // 扩展服务注册
    public static IServiceCollection AddStoreHangfire(this IServiceCollection services, IConfiguration configuration)
    {
        // All three keys must be non-blank, so startup fails here and the exception message names
        // the missing key.
        string[] required =
        [
            "Hangfire:ConnectionString",
            "Hangfire:Dashboard:User",
            "Hangfire:Dashboard:Pass"
        ];

        foreach (var key in required)
        {
            if (string.IsNullOrWhiteSpace(configuration[key]))
            {
                throw new InvalidOperationException($"缺少宿主配置 {key}，无法启动 Hangfire。");
            }
        }

        //1.注册 MySQL 存储对象
        var connection = new MySqlConnectionStringBuilder(configuration["Hangfire:ConnectionString"])
        {
            AllowUserVariables = true
        };

        // 使用独立的 FreeSql 实例作为 MySQL 存储的数据源，仅供 Hangfire 使用。
        // Hangfire 负责定时任务的调度与持久化（使用其自身的数据表结构），FreeSQL 负责业务数据库的 CRUD 操作。
        // 使用 Keyed Services 注册带有键的 IFreeSql 实例，确保 Hangfire 使用的是独立的数据源。
        services.AddKeyedSingleton<IFreeSql>(
            "HangfireConnection",
            (a, c) => new FreeSqlBuilder()
                        .UseConnectionString(DataType.MySql, connection.ConnectionString)
                        .UseAdoConnectionPool(true)
                        .Build()
        );
        // The callback receives the service provider, which lets it resolve the keyed FreeSql
        // instance registered just above.
        services.AddHangfire((provider, config) =>
        {
            // 核心：把 Hangfire 专用的 FreeSql 实例包装为 MySQL 存储，传给 Hangfire
            config
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings();
            // 使用明确的数据兼容级别 180。
            // SimpleAssemblyName 类型序列化避免把程序集版本写入任务载荷。

            var fsql = provider.GetRequiredKeyedService<IFreeSql>("HangfireConnection"); // 获取实例
            config.UseStorage(new MySqlStorage(fsql, new MySqlStorageOptions
            {
                TablesPrefix = "Hangfire_"  // 表名前缀
            }));
        });
        services.AddHangfireServer();

        // 2.注册 Hangfire 管理后台配置（服务端控制台）
        services.AddSingleton(new DashboardOptions
        {
            Authorization =
            [
                new HangfireCustomBasicAuthenticationFilter()
                {
                    // User and password are read as strings at registration time, so later
                    // configuration changes do not reach this singleton.
                    User = configuration["Hangfire:Dashboard:User"],
                    Pass = configuration["Hangfire:Dashboard:Pass"]
                }
            ]
        });
        return services;
    }
    //扩展中间件注册
    public static IApplicationBuilder UseStoreHangfire(this IApplicationBuilder app)
    {
        //3.配置 Hangfire 服务端控制台地址：URLxxx/hangfire
        var options = app.ApplicationServices.GetRequiredService<DashboardOptions>();
        // The path is fixed, and the options carry the basic authentication filter registered in
        // AddStoreHangfire.
        app.UseHangfireDashboard("/hangfire", options);

        return app;
    }
}
