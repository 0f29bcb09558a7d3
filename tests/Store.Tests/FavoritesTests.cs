/*
 * Integration tests of the favorites API under /api/CloudGoods, run through the shared host. Goods
 * are imported with GoodsData under a word from GoodsData.NewWord, then favorited, grouped,
 * flagged as safe or unsafe, removed and searched. The Favorites helper builds the three-goods
 * fixture that most tests start from. Search unwraps the list from a SearchFavorites reply. Users
 * come from StoreHost.CreateUser, and one test links a sub account to a main account directly in
 * the database with StoreHost.Exec.
 */
using System.Text.Json;

namespace Store.Tests;

[Collection("host")]
public class FavoritesTests(SharedHost host)
{
    private static int Code(JsonElement reply) => reply.GetProperty("code").GetInt32();

    /// <summary>A user with three favorited goods (prices 300, 100, 200) whose titles share a word.</summary>
    private async Task<(string User, string Word, long[] Ids)> Favorites(int groupId = 0, string? user = null)
    {
        // Passing a user lets a test favorite into a group that user already created.
        user ??= StoreHost.CreateUser();
        var word = GoodsData.NewWord();
        var ids = new[] { GoodsData.NewId(), GoodsData.NewId(), GoodsData.NewId() };
        // The asserts below show what each tuple holds: id, title, price, level-one category and
        // sold count. ids[0] is 300 in category 21 with 30 sold, ids[1] is 100 in category 22 with
        // 10 sold, and ids[2] is 200 in category 21 with 20 sold.
        await GoodsData.Import(host, (ids[0], "fav " + word, 300, 21, 30), (ids[1], "fav " + word, 100, 22, 10), (ids[2], "fav " + word, 200, 21, 20));
        var added = await host.Post("/api/CloudGoods/AddFavorite", new { userName = user, groupId, goodsIds = ids });
        // AddFavorite returns the number of goods it added, here 3.
        Assert.Equal(3, added.GetProperty("data").GetInt32());
        return (user, word, ids);
    }

    private async Task<List<JsonElement>> Search(object request) =>
        (await host.Post("/api/CloudGoods/SearchFavorites", request)).GetProperty("data").GetProperty("list").EnumerateArray().ToList();

    [Fact]
    public async Task Groups_are_created_and_listed_with_counts()
    {
        var user = StoreHost.CreateUser();
        Assert.True((await host.Post("/api/CloudGoods/CreateGroup", new { userName = user, groupName = "厨具" })).GetProperty("data").GetBoolean());
        // The test takes the first entry of GetGroups as the group it just created.
        var group = (await host.Get($"/api/CloudGoods/GetGroups?userName={user}")).GetProperty("data")[0].GetProperty("id").GetInt32();
        await Favorites(group, user);
        var defaultGoods = GoodsData.NewId();
        await GoodsData.Import(host, (defaultGoods, "default " + GoodsData.NewWord(), 100, 1, 1));
        await host.Post("/api/CloudGoods/AddFavorite", new { userName = user, groupId = 0, goodsIds = new[] { defaultGoods } });

        var groups = (await host.Get($"/api/CloudGoods/GetGroups?userName={user}")).GetProperty("data").EnumerateArray().ToList();
        // Default group 0 holds the one goods added with groupId 0, and the created group holds
        // the three from Favorites, listed in that order.
        Assert.Equal([(0, 1L), (group, 3L)], groups.Select(g => (g.GetProperty("id").GetInt32(), g.GetProperty("favoriteCount").GetInt64())));
        Assert.Equal("厨具", groups[1].GetProperty("groupName").GetString());
    }

    [Fact]
    public async Task AddFavorite_then_GetFavoriteStatus()
    {
        var (user, _, ids) = await Favorites();
        // The reply holds one flag per requested id, in request order: the favorited id gives true
        // and a new, never-favorited id gives false.
        var status = await host.Post("/api/CloudGoods/GetFavoriteStatus", new { userName = user, goodsIds = new[] { ids[0], GoodsData.NewId() } });
        Assert.Equal([true, false], status.GetProperty("data").EnumerateArray().Select(x => x.GetBoolean()));
    }

    [Fact]
    public async Task SearchFavorites_filters_and_sorts()
    {
        var (user, word, ids) = await Favorites();
        var byPrice = await Search(new { userName = user, title = word, sortBy = "PriceAsc" });
        // PriceAsc orders the prices 100, 200, 300, which is ids[1], ids[2], ids[0].
        Assert.Equal([ids[1], ids[2], ids[0]], byPrice.Select(x => x.GetProperty("goodsId").GetInt64()));
        var cheap = await Search(new { userName = user, maxPrice = 150 });
        // A maxPrice of 150 keeps only the goods priced 100.
        Assert.Equal([ids[1]], cheap.Select(x => x.GetProperty("goodsId").GetInt64()));
        var category = await Search(new { userName = user, catId1 = 21, sortBy = "SoldDesc" });
        // catId1 21 keeps ids[0] and ids[2], and SoldDesc puts 30 sold ahead of 20.
        Assert.Equal([ids[0], ids[2]], category.Select(x => x.GetProperty("goodsId").GetInt64()));
        // A different user searching the same word finds nothing, because the search covers only
        // the caller's own favorites.
        Assert.Empty(await Search(new { userName = StoreHost.CreateUser(), title = word }));
    }

    [Fact]
    public async Task SaveProductSafety_flag_shows_in_search_and_safe_status_filter()
    {
        var (user, _, ids) = await Favorites();
        // productId is sent as a string. ids[0] is marked safe, ids[1] is marked unsafe, and
        // ids[2] is left unmarked.
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/SaveProductSafety", new { userName = user, productId = ids[0].ToString(), isSafe = true })));
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/SaveProductSafety", new { userName = user, productId = ids[1].ToString(), isSafe = false })));

        var all = await Search(new { userName = user, sortBy = "PriceAsc" });
        // By price ascending the flags are ids[1] false, ids[2] null (never set) and ids[0] true.
        Assert.Equal([false, null, true], all.Select(x => x.GetProperty("isSafe").ValueKind == JsonValueKind.Null ? (bool?)null : x.GetProperty("isSafe").GetBoolean()));
        // safeStatus 1 selects goods marked safe, 2 selects goods marked unsafe and 3 selects
        // goods never marked.
        Assert.Equal([ids[0]], (await Search(new { userName = user, safeStatus = 1 })).Select(x => x.GetProperty("goodsId").GetInt64()));
        Assert.Equal([ids[1]], (await Search(new { userName = user, safeStatus = 2 })).Select(x => x.GetProperty("goodsId").GetInt64()));
        Assert.Equal([ids[2]], (await Search(new { userName = user, safeStatus = 3 })).Select(x => x.GetProperty("goodsId").GetInt64()));
    }

    [Fact]
    public async Task RemoveFavorites_takes_them_out_of_status_and_search()
    {
        var (user, word, ids) = await Favorites();
        var removed = await host.Post("/api/CloudGoods/RemoveFavorites", new { userName = user, goodsIds = new[] { ids[0], ids[1] } });
        // The removal count is 2, and the status flags then follow the request order: the two
        // removed goods first, the kept one last.
        Assert.Equal(2, removed.GetProperty("data").GetInt32());
        var status = await host.Post("/api/CloudGoods/GetFavoriteStatus", new { userName = user, goodsIds = ids });
        Assert.Equal([false, false, true], status.GetProperty("data").EnumerateArray().Select(x => x.GetBoolean()));
        Assert.Equal([ids[2]], (await Search(new { userName = user, title = word })).Select(x => x.GetProperty("goodsId").GetInt64()));
    }

    [Fact]
    public async Task RebuildSearchIndex_indexes_every_favorite_again()
    {
        var (user, word, _) = await Favorites();
        var rebuilt = await host.Post("/api/CloudGoods/RebuildSearchIndex", null);
        // The rebuild counts the favorites of every user in the shared database, so only a lower
        // bound of this test's 3 can be asserted.
        Assert.True(rebuilt.GetProperty("data").GetInt64() >= 3);
        Assert.Equal(3, (await Search(new { userName = user, title = word })).Count);
    }

    [Fact]
    public async Task Sub_account_works_on_the_main_accounts_groups_and_favorites()
    {
        var main = StoreHost.CreateUser();
        var sub = StoreHost.CreateUser();
        // Setting parent_user_name links sub to main directly in the database, so every call made
        // as sub below acts on main's groups and favorites.
        StoreHost.Exec("UPDATE wxxd.`User` SET parent_user_name = @p0 WHERE user_name = @p1", main, sub);
        Assert.True((await host.Post("/api/CloudGoods/CreateGroup", new { userName = sub, groupName = "子账号分组" })).GetProperty("data").GetBoolean());
        var group = (await host.Get($"/api/CloudGoods/GetGroups?userName={sub}")).GetProperty("data")[0].GetProperty("id").GetInt32();
        var (_, _, ids) = await Favorites(group, sub);

        var status = await host.Post("/api/CloudGoods/GetFavoriteStatus", new { userName = sub, goodsIds = ids });
        Assert.Equal([true, true, true], status.GetProperty("data").EnumerateArray().Select(x => x.GetBoolean()));
        Assert.Equal(200, Code(await host.Post("/api/CloudGoods/SaveProductSafety", new { userName = sub, productId = ids[0].ToString(), isSafe = true })));
        Assert.Equal(1, (await host.Post("/api/CloudGoods/RemoveFavorites", new { userName = sub, goodsIds = new[] { ids[1] } })).GetProperty("data").GetInt32());
        // Searching as main shows sub's work: ids[1] is gone, and PriceDesc orders ids[0] (300)
        // ahead of ids[2] (200).
        Assert.Equal([ids[0], ids[2]], (await Search(new { userName = main, sortBy = "PriceDesc" })).Select(x => x.GetProperty("goodsId").GetInt64()));
    }

    [Fact]
    public async Task Signed_in_user_keeps_its_own_favorites_whatever_name_it_sends()
    {
        var (owner, _, ids) = await Favorites();
        var caller = StoreHost.CreateUser();
        var token = await host.Login(caller);
        // With a token the signed-in caller's own favorites are used whatever userName the body
        // names. This removal touches nothing of the owner's, and the add at 633 favorites ids[0]
        // for the caller.
        await host.Post("/api/CloudGoods/RemoveFavorites", new { userName = owner, goodsIds = ids }, token);
        await host.Post("/api/CloudGoods/AddFavorite", new { userName = owner, goodsIds = new[] { ids[0] } }, token);

        var ownerStatus = await host.Post("/api/CloudGoods/GetFavoriteStatus", new { userName = owner, goodsIds = ids });
        // Without a token the owner's three favorites are unchanged.
        Assert.Equal([true, true, true], ownerStatus.GetProperty("data").EnumerateArray().Select(x => x.GetBoolean()));
        var callerStatus = await host.Post("/api/CloudGoods/GetFavoriteStatus", new { userName = owner, goodsIds = ids }, token);
        // With the token the same request reports the caller's favorites, where only ids[0] was
        // added.
        Assert.Equal([true, false, false], callerStatus.GetProperty("data").EnumerateArray().Select(x => x.GetBoolean()));
    }

    [Fact]
    public async Task Favorites_rules_refuse_bad_input()
    {
        var user = StoreHost.CreateUser();
        // A blank name and goods id 0 are refused with messages. A negative groupId gets code
        // 1001.
        Assert.Equal("用户名不能为空", (await host.Post("/api/CloudGoods/AddFavorite", new { userName = " ", goodsIds = new[] { 1 } })).GetProperty("msg").GetString());
        Assert.Equal("请提供要收藏的商品编号", (await host.Post("/api/CloudGoods/AddFavorite", new { userName = user, goodsIds = new[] { 0 } })).GetProperty("msg").GetString());
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/AddFavorite", new { userName = user, groupId = -1, goodsIds = new[] { 1 } })));
        Assert.Equal("分组名不能为空", (await host.Post("/api/CloudGoods/CreateGroup", new { userName = user, groupName = "" })).GetProperty("msg").GetString());
        // safeStatus 4 is outside the values tested above, and a minPrice above maxPrice is
        // refused. Both give 1001.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/SearchFavorites", new { userName = user, safeStatus = 4 })));
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/SearchFavorites", new { userName = user, minPrice = 5, maxPrice = 1 })));
        // "+12" is refused even though it has a numeric value: the id must be written as bare
        // digits. A well-formed id with no goods row gets 404.
        Assert.Equal("商品编号必须是正整数", (await host.Post("/api/CloudGoods/SaveProductSafety", new { userName = user, productId = "+12", isSafe = true })).GetProperty("msg").GetString());
        Assert.Equal(404, Code(await host.Post("/api/CloudGoods/SaveProductSafety", new { userName = user, productId = "12", isSafe = true })));
        // An empty goodsIds list is refused with 1001.
        Assert.Equal(1001, Code(await host.Post("/api/CloudGoods/RemoveFavorites", new { userName = user, goodsIds = Array.Empty<long>() })));
    }
}
