/*
 * Checks the search service's status once at host startup and then finishes. A failure only logs a
 * warning and does not stop the host, and cancellation during shutdown is ignored.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Store.Modules.CloudProduct.Services;

internal sealed class CloudProductSearchStartup : BackgroundService
{
    private readonly IOpenSearchService _search;
    private readonly ILogger<CloudProductSearchStartup> _logger;

    public CloudProductSearchStartup(
        IOpenSearchService search,
        ILogger<CloudProductSearchStartup> logger)
    {
        _search = search;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // WaitAsync abandons the wait when the host stops, but the status call itself is not
            // cancelled.
            await _search.GetStatusAsync().WaitAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (
            stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "CloudProduct 搜索服务启动检查失败。");
        }
    }
}
