/*
 * Registers the module's database clients, authorization policy, background jobs and analysis
 * concurrency gate, then schedules the recurring Hangfire jobs once the application is built.
 * RegisterServices reads its settings up front, and ConfigureApplication resolves the job manager
 * from the finished container.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Store.Modules.CloudProduct.Services;
using MAX.Plugins;
using FreeSql;

namespace Store.Modules.CloudProduct
{
    public sealed class CloudProductPlugin : PluginBase
    {
        public override string Id => "CloudProduct";

        protected override void RegisterServices(IServiceCollection services)
        {
            // 使用前强制校验配置，防止插件在错误配置下启动
            RequireConfiguration("Search:Url");
            RequireConfiguration("Search:IndexName");
            RequireConfiguration("Search:FavoritesIndexName");
            RequireConfiguration("RawData:Path");

            // The string is parsed rather than used directly so AllowUserVariables can be enabled,
            // letting SQL text use @-prefixed session variables without the connector treating
            // them as missing parameters.
            string rawConnectionString = RequireConfiguration("CloudProductConnection");

            // 初始化数据库连接串
            var connectionStringBuilder = new MySqlConnectionStringBuilder(rawConnectionString, false)
            {
                AllowUserVariables = true
            };

            // 注册后台任务服务
            services.AddTransient<GoodsIndexJob>();
            services.AddTransient<GoodsViolationIndexJob>();
            // The policy requires an authenticated user with a permission claim equal to
            // cloudgoods:violation:write.
            services.AddAuthorization(options => options.AddPolicy("CloudGoodsViolationWrite", policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("permission", "cloudgoods:violation:write")));

            // Each keyed client is built by its factory on first resolution and then shared, and
            // consumers select one by key.
            services.AddKeyedSingleton<IFreeSql>("CloudProductConnection", (_, _) =>
                new FreeSqlBuilder()
                    .UseConnectionString(DataType.MySql, connectionStringBuilder.ConnectionString)
                    .UseAdoConnectionPool(true)
                    .Build());

            services.AddHostedService<CloudProductSearchStartup>();
            services.AddSingleton<ImageAnalysisQuotaService>();

            var inspectionConnection =
                RequireConfiguration("ProductInspection:ConnectionString");

            services.AddKeyedSingleton<IFreeSql>(
                "ProductInspectionConnection",
                (_, _) =>
                    new FreeSqlBuilder()
                        .UseConnectionString(
                            DataType.MySql,
                            inspectionConnection)
                        .UseAdoConnectionPool(true)
                        .Build());

            // A missing setting falls back to 5, and a value such as 0 or 150 throws here and
            // aborts registration.
            var maximum =
                Context.Configuration.GetValue<int?>(
                    "ProductInspection:MaxConcurrentAnalysis") ?? 5;

            if (maximum is < 1 or > 100)
                throw new InvalidOperationException(
                    "识别并发数必须在 1 至 100 之间。");

            // The initial and maximum counts are equal, so with the default value at most five
            // callers can hold the gate at once.
            services.AddKeyedSingleton(
                "ProductInspectionAnalysisGate",
                (_, _) => new SemaphoreSlim(maximum, maximum));
        }

        protected override void ConfigureApplication(IApplicationBuilder app)
        {
            try
            {
                var config = Context.Configuration;
                var cron = config.GetValue<string>("Indexing:Cron") ?? "*/5 * * * *";
                var recurringJobManager = app.ApplicationServices.GetRequiredService<IRecurringJobManager>();
                // Jobs are keyed by id, so a restart updates the same schedule rather than adding
                // a copy. This job uses the configured cron, which defaults to every five minutes.
                recurringJobManager.AddOrUpdate<GoodsIndexJob>(
                    "goods-index-pending",
                    job => job.ProcessPendingAsync(),
                    cron);
                recurringJobManager.AddOrUpdate<GoodsViolationIndexJob>(
                    "goods-violation-delete-pending",
                    job => job.ProcessPendingAsync(),
                    "* * * * *");
            }
            catch (Exception ex)
            {
                // A failure is only printed to the console, and the application keeps starting
                // without these schedules.
                Console.WriteLine("[Hangfire] CloudProduct 定时任务注册失败: " + ex.Message);
            }
        }
    }
}
