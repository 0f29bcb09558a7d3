/*
 * Runs the violation index cleanup, with true as its argument, inside a fresh DI scope so the
 * scoped violation service can be resolved from a job.
 */
using Microsoft.Extensions.DependencyInjection;
namespace Store.Modules.CloudProduct.Services;

public class GoodsViolationIndexJob(IServiceScopeFactory scopeFactory)
{
    public async Task ProcessPendingAsync()
    {
        using var scope = scopeFactory.CreateScope();
        var violationService = scope.ServiceProvider.GetRequiredService<GoodsViolationService>();
        await violationService.DeleteViolationIndexesAsync(true);
    }
}
