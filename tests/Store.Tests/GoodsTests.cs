/*
 * Drives the goods endpoints of the shared host end to end: importing the sample and uploaded
 * files, reading raw and detailed goods, searching with filters and paging, the search request
 * rules, index administration and soft deletion. Each test makes its own ids and a unique title
 * word through GoodsData, so data left in the shared database and index by other tests cannot
 * match its searches. Search refreshes the index before each query so goods imported just before
 * are expected in the result.
 */
using System.Text.Json;

namespace Store.Tests;

[Collection("host")]
public class GoodsTests(SharedHost host)
{
    private static int Code(JsonElement reply) => reply.GetProperty("code").GetInt32();

    private async Task<JsonElement> Search(object request)
    {
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        return (await host.Post("/api/CloudGoods/SearchGoods", request)).GetProperty("data");
    }

    /// <summary>
    /// Extracts the goodsId of each list item, in reply order.
    /// </summary>
    private static long[] Ids(JsonElement page) => page.GetProperty("list").EnumerateArray().Select(x => x.GetProperty("goodsId").GetInt64()).ToArray();

    [Fact]
    public async Task ImportTestData_imports_the_PDD_sample()
    {
        var reply = await host.Get("/api/CloudGoods/ImportTestData");
        // The built-in sample holds a single goods, checked afterwards by its stored title.
        Assert.Equal(1, reply.GetProperty("data").GetProperty("successCount").GetInt32());
        Assert.Equal("不锈钢保温杯 500ml 大容量", StoreHost.Scalar("SELECT title FROM store.goods WHERE goods_id = 389516206001"));
    }

    [Fact]
    public async Task ImportFiles_counts_unmatched_files_updates_existing_goods_and_keeps_raw_data()
    {
        var id = GoodsData.NewId();
        // other.json lacks the goods shape, so it is counted as a failure and named in errors
        // while a.json succeeds.
        var reply = await host.Post("/api/CloudGoods/ImportFiles", GoodsData.Files(
            ("a.json", GoodsData.Json(id, "first title")), ("other.json", "{\"name\":\"x\"}")));
        var data = reply.GetProperty("data");
        Assert.Equal((1, 1), (data.GetProperty("successCount").GetInt32(), data.GetProperty("failedCount").GetInt32()));
        Assert.Contains("other.json", data.GetProperty("errors")[0].GetString());

        var again = GoodsData.Json(id, "second title", price: 4321);
        await host.Post("/api/CloudGoods/ImportFiles", GoodsData.Files(("a.json", again)));
        // Reimporting the same goods id updates the row in place instead of adding a second one.
        Assert.Equal(1L, StoreHost.Scalar("SELECT COUNT(*) FROM store.goods WHERE goods_id = @p0", id));
        Assert.Equal("second title", StoreHost.Scalar("SELECT title FROM store.goods WHERE goods_id = @p0", id));

        // The raw data is the exact JSON of the latest import.
        Assert.Equal(again, (await host.Post($"/api/CloudGoods/GetGoodsRawData?goodsId={id}", null)).GetProperty("data").GetString());
        var detail = (await host.Post($"/api/CloudGoods/GetGoodsDetail?goodsId={id}", null)).GetProperty("data");
        // The detail carries the second import's price of 4321.
        Assert.Equal(4321, detail.GetProperty("price").GetProperty("min_group_price").GetInt64());
        // A fresh id was never imported, so its raw data is refused.
        Assert.NotEqual(200, Code(await host.Post($"/api/CloudGoods/GetGoodsRawData?goodsId={GoodsData.NewId()}", null)));
    }

    [Fact]
    public void Concurrent_conversions_each_get_their_own_goods()
    {
        // Building the host loads the plug-in assembly that the lookup below needs.
        _ = host.Services;
        // The plug-in is loaded from Plugins/ into the default context, so its factory is taken by name.
        var convert = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Store.Modules.CloudProduct")
            .GetType("Store.Modules.CloudProduct.ImportConverters.GoodsConverterFactory")!.GetMethod("ConvertContent")!;
        // Counts results whose goods id differs from the input, which would show conversions
        // sharing state across threads.
        var mixed = 0;
        Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
        {
            var goods = convert.Invoke(null, [GoodsData.Json(i + 1, "race " + i)])!;
            // Equals on boxed values compares type as well as value, so the expected id is boxed
            // as a long; i + 1 keeps ids from starting at 0.
            if (!Equals(goods.GetType().GetProperty("GoodsId")!.GetValue(goods), (long)i + 1)) Interlocked.Increment(ref mixed);
        });
        Assert.Equal(0, mixed);
    }

    [Fact]
    public async Task SearchGoods_filters_sorts_and_pages()
    {
        var word = GoodsData.NewWord();
        var ids = new[] { GoodsData.NewId(), GoodsData.NewId(), GoodsData.NewId() };
        // Prices 100/200/300, first-level categories 31/32/31 and sales 5/50/500 let each filter
        // below pick a different subset.
        await GoodsData.Import(host, (ids[0], "cup " + word, 100, 31, 5), (ids[1], "cup " + word, 200, 32, 50), (ids[2], "cup " + word, 300, 31, 500));

        Assert.Equal(3, (await Search(new { title = word })).GetProperty("total").GetInt64());
        // Only prices 200 and 300 reach minPrice 150; Order() sorts the ids because reply order is
        // not under test.
        Assert.Equal([ids[1], ids[2]], Ids(await Search(new { title = word, minPrice = 150 })).Order());
        // Category 31 holds the first and third goods.
        Assert.Equal([ids[0], ids[2]], Ids(await Search(new { title = word, catId1 = 31 })).Order());
        // Only the sales of 50 fall within 10 to 100.
        Assert.Equal([ids[1]], Ids(await Search(new { title = word, minSoldQuantity = 10, maxSoldQuantity = 100 })));
        // Imported goods are expected under platform 1, so platform 2 finds none.
        Assert.Empty(Ids(await Search(new { title = word, platform = 2 })));
        // With three matches and pages of two, page 2 holds the one remaining goods while total
        // still counts all three.
        var second = await Search(new { title = word, platform = 1, pageIndex = 2, pageSize = 2 });
        Assert.Equal(3, second.GetProperty("total").GetInt64());
        Assert.Single(Ids(second));
    }

    [Fact]
    public async Task SearchGoods_rules_refuse_bad_requests()
    {
        // No refresh is needed, since only the rule message is read.
        async Task<string?> Message(object request) => (await host.Post("/api/CloudGoods/SearchGoods", request)).GetProperty("msg").GetString();
        // Each request breaks one rule; title is added where needed so that the missing-condition
        // rule does not fire first.
        Assert.Equal("页码必须大于0", await Message(new { title = "a", pageIndex = 0 }));
        // 2001 is one above the allowed 1 to 2000.
        Assert.Equal("每页数量必须在1-2000之间", await Message(new { title = "a", pageSize = 2001 }));
        Assert.Equal("最低价格不能小于0", await Message(new { minPrice = -1 }));
        Assert.Equal("最高价格不能小于0", await Message(new { maxPrice = -1 }));
        Assert.Equal("最低价格不能大于最高价格", await Message(new { minPrice = 5, maxPrice = 1 }));
        Assert.Equal("最低销量不能小于0", await Message(new { minSoldQuantity = -1 }));
        Assert.Equal("最高销量不能小于0", await Message(new { maxSoldQuantity = -1 }));
        Assert.Equal("最低销量不能大于最高销量", await Message(new { minSoldQuantity = 5, maxSoldQuantity = 1 }));
        // Category levels must be filled from the top: a level is refused when the one above it is
        // missing.
        Assert.Equal("选择二级类目时必须先选择一级类目", await Message(new { catId2 = 1 }));
        Assert.Equal("选择三级类目时必须先选择二级类目", await Message(new { catId1 = 1, catId3 = 1 }));
        Assert.Equal("选择四级类目时必须先选择三级类目", await Message(new { catId1 = 1, catId2 = 1, catId4 = 1 }));
        // A whitespace title with nothing else counts as no search condition.
        Assert.Equal("请至少提供一个搜索条件", await Message(new { title = " " }));
    }

    [Fact]
    public async Task SearchGoodsToIds_pages_summaries_by_keyword()
    {
        var (id, word) = (GoodsData.NewId(), GoodsData.NewWord());
        await GoodsData.Import(host, (id, "summary " + word, 100, 1, 1));
        await host.Post("/api/CloudGoods/RefreshIndex", null);
        var page = (await host.Get($"/api/CloudGoods/SearchGoodsToIds?keyword={word}")).GetProperty("data");
        // Summaries carry the goods id under "id".
        Assert.Equal([id], page.GetProperty("list").EnumerateArray().Select(x => x.GetProperty("id").GetInt64()));
        // An empty keyword is refused with code 1001.
        Assert.Equal(1001, Code(await host.Get("/api/CloudGoods/SearchGoodsToIds?keyword=")));
    }

    [Fact]
    public async Task Index_administration_creates_fills_counts_clears_and_deletes()
    {
        Assert.True((await host.Post("/api/CloudGoods/CreateIndex", null)).GetProperty("data").GetBoolean());
        Assert.True((await host.Get("/api/CloudGoods/IndexExists")).GetProperty("data").GetBoolean());
        Assert.True((await host.Get("/api/CloudGoods/IndexMappingHealthy")).GetProperty("data").GetBoolean());

        var (id, word) = (GoodsData.NewId(), GoodsData.NewWord());
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/AddSearchDocument", new { id, title = "doc " + word, platform = 1, minPrice = 10, soldQuantity = 1 })));
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/RefreshIndex", null)));
        // At least one rather than exactly one, since the index is shared with other tests.
        Assert.True((await host.Get("/api/CloudGoods/GetSearchCount")).GetProperty("data").GetInt64() >= 1);
        // A document added straight to the index is searchable without any goods row.
        Assert.Equal(1, (await Search(new { title = word })).GetProperty("total").GetInt64());

        var status = (await host.Get("/api/CloudGoods/GetOpenSearchStatus")).GetProperty("data");
        Assert.True(status.GetProperty("connected").GetBoolean());
        // The cluster status is compared case-insensitively.
        Assert.Equal("green", status.GetProperty("clusterStatus").GetString(), ignoreCase: true);
        Assert.Equal("standard", status.GetProperty("indexAnalyzer").GetString());
        Assert.True(status.GetProperty("documentCount").GetInt64() >= 1);

        var imported = GoodsData.NewId();
        await GoodsData.Import(host, (imported, "rebuilt " + word, 100, 1, 1));
        // ClearSearch empties the index, count 0, while the database keeps the goods imported just
        // before.
        Assert.True((await host.Get("/api/CloudGoods/ClearSearch")).GetProperty("data").GetBoolean());
        Assert.Equal(0, (await host.Get("/api/CloudGoods/GetSearchCount")).GetProperty("data").GetInt64());
        // Rebuilding from the database for the given id indexes one document; the directly added
        // one has no row and stays gone, so the word search finds 1.
        Assert.Equal(1, (await host.Post("/api/CloudGoods/RebuildIndex", new[] { imported })).GetProperty("data").GetInt64());
        Assert.Equal(1, (await Search(new { title = word })).GetProperty("total").GetInt64());

        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/DeleteIndex", null)));
        Assert.False((await host.Get("/api/CloudGoods/IndexExists")).GetProperty("data").GetBoolean());
        // Recreates the index so later tests on the shared host still have one.
        await host.Post("/api/CloudGoods/CreateIndex", null);
    }

    [Fact]
    public async Task DeleteGoods_soft_deletes_and_removes_from_search()
    {
        var (id, word) = (GoodsData.NewId(), GoodsData.NewWord());
        await GoodsData.Import(host, (id, "delete " + word, 100, 1, 1));
        Assert.Equal(1, (await Search(new { title = word })).GetProperty("total").GetInt64());
        // The reply is the number of goods deleted.
        Assert.Equal(1, (await host.Post("/api/CloudGoods/DeleteGoods", new[] { id })).GetProperty("data").GetInt64());
        Assert.Equal(0, (await Search(new { title = word })).GetProperty("total").GetInt64());
        // The row remains in the table: deletion is soft and only takes the goods out of search.
        Assert.Equal(1L, StoreHost.Scalar("SELECT COUNT(*) FROM store.goods WHERE goods_id = @p0", id));
        // An empty id list is refused with 1001.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/DeleteGoods", Array.Empty<long>())));
    }
}
