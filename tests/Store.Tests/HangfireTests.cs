/*
 * Checks the background-job side of the host: basic authentication on the dashboard and its list
 * of recurring jobs, indexing of pending goods in scheduled mode through an endpoint and through
 * the recurring job, the violation job that takes goods off the index, and the refusal to start
 * with a blank dashboard password. Jobs fired through IRecurringJobManager run in the background,
 * so their effects are polled with Eventually.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace Store.Tests;

[Collection("host")]
public class HangfireTests(SharedHost host)
{
    private async Task<HttpResponseMessage> Dashboard(string path, string? credentials)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (credentials is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        return await host.CreateClient().SendAsync(request);
    }

    /// <summary>A host whose plug-in indexes on the pending job only (Indexing:Mode not Immediate).</summary>
    private static StoreHost ScheduledHost()
    {
        // Set before the host is built so its configuration reads the mode from the environment,
        // where double underscores stand for ':' separators.
        Environment.SetEnvironmentVariable("Plugins__CloudProduct__Indexing__Mode", "Scheduled");
        try
        {
            var scheduled = new StoreHost("Development");
            _ = scheduled.Services;
            return scheduled;
        }
        finally { Environment.SetEnvironmentVariable("Plugins__CloudProduct__Indexing__Mode", null); }
    }

    private static async Task<long> Total(StoreHost on, string word)
    {
        await on.Post("/api/CloudGoods/RefreshIndex", null);
        return (await on.Post("/api/CloudGoods/SearchGoods", new { title = word })).GetProperty("data").GetProperty("total").GetInt64();
    }

    private static async Task<bool> Eventually(Func<Task<bool>> check)
    {
        // Up to 60 tries 500 ms apart, about 30 seconds, before giving up.
        for (var i = 0; i < 60; i++) { if (await check()) return true; await Task.Delay(500); }
        return false;
    }

    [Fact]
    public async Task Dashboard_needs_the_configured_credentials_and_lists_the_recurring_jobs()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await Dashboard("/hangfire", null)).StatusCode);
        // A wrong password is refused just like a missing one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Dashboard("/hangfire", "admin:wrong")).StatusCode);
        var recurring = await Dashboard("/hangfire/recurring", "admin:hangfire-local");
        Assert.Equal(HttpStatusCode.OK, recurring.StatusCode);
        var page = await recurring.Content.ReadAsStringAsync();
        Assert.Contains("goods-index-pending", page);
        Assert.Contains("goods-violation-delete-pending", page);
    }

    [Fact]
    public async Task Pending_goods_are_indexed_by_GET_Job_and_by_the_recurring_job()
    {
        await using var scheduled = ScheduledHost();
        var (first, second) = (GoodsData.NewWord(), GoodsData.NewWord());
        await GoodsData.Import(scheduled, (GoodsData.NewId(), "pending " + first, 100, 1, 1));
        // In scheduled mode the import leaves the goods out of the index until a job runs.
        Assert.Equal(0, await Total(scheduled, first));
        await scheduled.Get("/api/CloudGoods/Job");
        Assert.Equal(1, await Total(scheduled, first));

        await GoodsData.Import(scheduled, (GoodsData.NewId(), "pending " + second, 100, 1, 1));
        // Trigger only enqueues the job, so the result is polled.
        scheduled.Services.GetRequiredService<IRecurringJobManager>().Trigger("goods-index-pending");
        Assert.True(await Eventually(async () => await Total(scheduled, second) == 1));
    }

    [Fact]
    public async Task Violation_delete_job_takes_pending_goods_off_the_index()
    {
        var (id, word) = (GoodsData.NewId(), GoodsData.NewWord());
        await GoodsData.Import(host, (id, "pending " + word, 100, 1, 1));
        Assert.Equal(1, await Total(host, word));
        // A violation row for the indexed goods, marked as not yet removed from the index.
        StoreHost.Exec("INSERT INTO store.goods_violation (goods_id, reason_id, is_index_deleted, created_time, updated_time) VALUES (@p0, 1, 0, NOW(), NOW())", id);
        host.Services.GetRequiredService<IRecurringJobManager>().Trigger("goods-violation-delete-pending");
        Assert.True(await Eventually(async () => await Total(host, word) == 0));
        // The job is also expected to flag the violation row as removed from the index.
        Assert.True(await Eventually(() => Task.FromResult(Convert.ToInt32(StoreHost.Scalar("SELECT is_index_deleted FROM store.goods_violation WHERE goods_id = @p0", id)) == 1)));
    }

    [Fact]
    public void Blank_Hangfire_setting_stops_the_start()
    {
        using var blank = new StoreHost("Development", ("Hangfire:Dashboard:Pass", " "));
        // The failure may be wrapped, so ToString, which includes inner exceptions, is searched.
        var error = Assert.ThrowsAny<Exception>(() => blank.Services);
        Assert.Contains("缺少宿主配置 Hangfire:Dashboard:Pass，无法启动 Hangfire。", error.ToString());
    }
}
