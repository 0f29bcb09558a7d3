/*
 * Drives the CloudGoods violation endpoints on the shared host. Each test uses a fresh goods id,
 * search word or shop name, so the shared database and search index only show that test's rows.
 * Goods are imported and indexed, then reported or restored. After each change the index is
 * refreshed before the search total is compared, because search only reflects changes once the
 * index is refreshed. Log paging is checked across two pages using the beforeId cursor, and bad
 * input is expected to give code 1001 or a specific message.
 */
using System.Text.Json;

namespace Store.Tests;

[Collection("host")]
public class ViolationTests(SharedHost host)
{
    /// <summary>
    /// Reads the reply's code field. In these tests 200 means success and 1001 means the input was
    /// refused.
    /// </summary>
    private static int Code(JsonElement reply) => reply.GetProperty("code").GetInt32();

    /// <summary>
    /// Because the word is fresh, the total counts only goods imported by the calling test.
    /// </summary>
    private async Task<long> SearchTotal(string word) =>
        (await host.Post("/api/CloudGoods/SearchGoods", new { title = word })).GetProperty("data").GetProperty("total").GetInt64();

    private async Task<(long Id, string Word)> IndexedGoods()
    {
        // The tuple values 500, 11 and 1 are passed through as given.
        var (id, word) = (GoodsData.NewId(), GoodsData.NewWord());
        await GoodsData.Import(host, (id, "violation " + word, 500, 11, 1));
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        // Requiring exactly one hit first makes the later 0 or 1 totals show the effect of the
        // report or removal.
        Assert.Equal(1, await SearchTotal(word));
        return (id, word);
    }

    [Fact]
    public async Task GetViolationReasons_lists_the_table()
    {
        var reasons = (await host.Get("/api/CloudGoods/GetViolationReasons")).GetProperty("data").EnumerateArray().ToList();
        Assert.Contains(reasons, r => r.GetProperty("name").GetString() == "违禁商品" && r.GetProperty("isViolation").GetBoolean());
    }

    [Fact]
    public async Task ReportViolations_takes_goods_off_the_index_and_status_shows_reasons()
    {
        var (id, word) = await IndexedGoods();
        // The body is an array of goodsId and reasons pairs, and data holds one result per pair.
        var report = await host.Post("/api/CloudGoods/ReportViolations", new[] { new { goodsId = id, reasons = "违禁商品" } });
        Assert.True(report.GetProperty("data")[0].GetProperty("isOffShelf").GetBoolean());
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        Assert.Equal(0, await SearchTotal(word));

        var status = (await host.Post("/api/CloudGoods/GetViolationStatus", new[] { id })).GetProperty("data")[0];
        Assert.True(status.GetProperty("isViolation").GetBoolean());
        // The test expects the reported reason name to resolve to reason id 1.
        Assert.Equal([1], status.GetProperty("reasonIds").EnumerateArray().Select(x => x.GetInt32()));
    }

    [Fact]
    public async Task RemoveViolations_restores_goods_to_search()
    {
        var (id, word) = await IndexedGoods();
        await host.Post("/api/CloudGoods/ReportViolations", new[] { new { goodsId = id, reasons = "侵权商品" } });
        var removed = (await host.Post("/api/CloudGoods/RemoveViolations", new[] { id })).GetProperty("data");
        Assert.Equal(1, removed.GetProperty("removedCount").GetInt32());
        // The goods only count as restored if their id is listed here.
        Assert.Contains(id, removed.GetProperty("restoredGoodsIds").EnumerateArray().Select(x => x.GetInt64()));
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        Assert.Equal(1, await SearchTotal(word));
        var status = (await host.Post("/api/CloudGoods/GetViolationStatus", new[] { id })).GetProperty("data")[0];
        Assert.False(status.GetProperty("isViolation").GetBoolean());
    }

    [Fact]
    public async Task ViolationLogs_are_recorded_and_paged_newest_first()
    {
        var shop = "shop-" + GoodsData.NewWord();
        var id = GoodsData.NewId();
        // Three logs for the same goods and shop, with action set to 1, 2 and 3 in insert order.
        var logs = Enumerable.Range(1, 3).Select(action => new { goodsId = id, shopId = shop, reasonId = 1, action }).ToArray();
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/RecordViolationLog", logs)));

        // beforeId 0 asks for the first page. With size 2 the newest two come back, actions 3 and
        // 2.
        var page = (await host.Post("/api/CloudGoods/GetViolationLogs", new { shopIds = new[] { shop }, beforeId = 0, size = 2 }))
            .GetProperty("data").EnumerateArray().ToList();
        Assert.Equal([3, 2], page.Select(x => x.GetProperty("action").GetInt32()));
        // The last row's id, the one with action 2, becomes the cursor, so only older rows come
        // back: action 1. This query also filters by goodsId.
        var next = (await host.Post("/api/CloudGoods/GetViolationLogs",
                new { shopIds = new[] { shop }, goodsId = id, beforeId = page[^1].GetProperty("id").GetInt64(), size = 2 }))
            .GetProperty("data").EnumerateArray().ToList();
        Assert.Equal([1], next.Select(x => x.GetProperty("action").GetInt32()));
    }

    [Fact]
    public async Task Violation_rules_refuse_bad_input()
    {
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/ReportViolations", Array.Empty<object>())));
        // A reasons string of 101 characters is refused.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/ReportViolations", new[] { new { goodsId = 1, reasons = new string('x', 101) } })));
        // Action 4 is refused, while actions 1 to 3 are accepted in the paging test.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/RecordViolationLog", new[] { new { goodsId = 1, shopId = "s", reasonId = 1, action = 4 } })));
        var unknownReason = await host.Post("/api/CloudGoods/RecordViolationLog", new[] { new { goodsId = 1, shopId = "s", reasonId = 999999, action = 1 } });
        // An unknown reason id is checked by its msg text rather than by code.
        Assert.Equal("违规类型不存在，请从违规字典中选择", unknownReason.GetProperty("msg").GetString());
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/GetViolationLogs", new { shopIds = new[] { "s" }, size = 0 })));
        // Goods id 0 is refused, as are size 0 above and the empty id list below.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/GetViolationStatus", new[] { 0L })));
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/RemoveViolations", Array.Empty<long>())));
    }

    [Fact]
    public async Task Reason_that_is_not_a_violation_keeps_goods_on_the_index()
    {
        var (id, word) = await IndexedGoods();
        // A reason whose dictionary entry is not a violation leaves isOffShelf false, and the
        // goods still count in search.
        var report = await host.Post("/api/CloudGoods/ReportViolations", new[] { new { goodsId = id, reasons = "安全检查" } });
        Assert.False(report.GetProperty("data")[0].GetProperty("isOffShelf").GetBoolean());
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        Assert.Equal(1, await SearchTotal(word));
    }
}
