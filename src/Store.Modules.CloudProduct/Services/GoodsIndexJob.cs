/*
 * Hangfire entry point that runs one pending-goods indexing pass and logs how many goods were
 * synced.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MAX.Plugins;

namespace Store.Modules.CloudProduct.Services
{
    // 定时同步待处理商品分词索引的后台任务。由 Hangfire 调用，定时默认 */5 * * * *。
    public class GoodsIndexJob
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<GoodsIndexJob> _logger;

        public GoodsIndexJob(
            IServiceScopeFactory scopeFactory,
            [FromKeyedServices("CloudProduct")] PluginContext context,
            ILogger<GoodsIndexJob> logger)
        {
            _scopeFactory = scopeFactory;
            _configuration = context.Configuration;
            _logger = logger;
        }

        public async Task ProcessPendingAsync()
        {
            // Falls back to 1000 when the setting is missing, and the value is passed directly to
            // IndexPendingGoodsAsync.
            var batchSize = _configuration.GetValue<int?>("Indexing:BatchSize") ?? 1000;
            // Each run gets a fresh scope, so GoodsService and its scoped dependencies are
            // disposed when the run ends.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<GoodsService>();
            var count = await service.IndexPendingGoodsAsync(batchSize);
            _logger.LogInformation($"[Hangfire] 商品分词定时任务完成，本次同步 {count} 条");
        }
    }
}
