/*
 * Builds goods JSON documents with unique ids and words and posts them as multipart uploads to the
 * import endpoint. NewId hands out increasing ids from a time-based seed, Json shapes the goods
 * and price objects, Files wraps contents as JSON file parts, and Import combines them and checks
 * the reply code.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Store.Tests;

/// <summary>PDD goods JSON files for the import jobs.</summary>
public static class GoodsData
{
    /// <summary>
    /// Ticks / 10_000 is milliseconds; the modulo keeps the last twelve digits, so the seed depends
    /// on start time and stays below 10^12.
    /// </summary>
    private static long next = DateTime.UtcNow.Ticks / 10_000 % 1_000_000_000_000;

    /// <summary>
    /// Interlocked gives concurrent callers distinct ids.
    /// </summary>
    public static long NewId() => Interlocked.Increment(ref next);

    /// <summary>A word that no other goods title holds.</summary>
    public static string NewWord() => "w" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// cat_id_2 is derived as cat1 * 10 (31 gives 310) and max_group_price as price + 100.
    /// </summary>
    public static string Json(long id, string title, long price = 1000, int cat1 = 11, int sold = 5) =>
        JsonSerializer.Serialize(new
        {
            goods = new { goods_id = id, goods_name = title, thumb_url = $"https://img.invalid/{id}.jpg", cat_id_1 = cat1, cat_id_2 = cat1 * 10, sold_quantity = sold },
            price = new { min_group_price = price, max_group_price = price + 100 }
        });

    public static MultipartFormDataContent Files(params (string Name, string Content)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, content) in files)
        {
            var part = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
            part.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Every part uses the form field "files" with its own file name.
            form.Add(part, "files", name);
        }
        return form;
    }

    /// <summary>Imports the goods through ImportFiles and returns the reply's data.</summary>
    public static async Task<JsonElement> Import(StoreHost host, params (long Id, string Title, long Price, int Cat1, int Sold)[] goods)
    {
        var reply = await host.Post("/api/CloudGoods/ImportFiles",
            Files(goods.Select(g => ($"{g.Id}.json", Json(g.Id, g.Title, g.Price, g.Cat1, g.Sold))).ToArray()));
        Assert.Equal(200, reply.GetProperty("code").GetInt32());
        return reply.GetProperty("data");
    }
}
