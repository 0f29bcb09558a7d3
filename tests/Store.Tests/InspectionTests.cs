/*
 * Exercises image inspection through the host together with a separate quota service: a granted
 * quota is charged per inspection, results are cached by md5 and still charged when served from
 * the cache, a user without quota is refused, and a malformed md5, Base64 or file type each get
 * their own message. QuotaOf talks to the quota service directly to grant and read counts.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Store.Tests;

[Collection("host")]
public class InspectionTests(SharedHost host)
{
    /// <summary>
    /// Base address of the quota service, reached directly rather than through the store host.
    /// </summary>
    private const string Quota = "http://127.0.0.1:18082";
    /// <summary>
    /// The test image is read and encoded once for every test.
    /// </summary>
    private static readonly string Words = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "words.png")));

    private static async Task<int> QuotaOf(string user, int? grant = null)
    {
        using var client = new HttpClient();
        if (grant is not null)
            (await client.PostAsJsonAsync($"{Quota}/test/grant", new { userName = user, quota = grant })).EnsureSuccessStatusCode();
        var reply = await client.PostAsync($"{Quota}/wxxd_user/GetUserImageAnalysisQuota?token=local-quota-key&username={user}", null);
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("Data").GetInt32();
    }

    /// <summary>
    /// A GUID in "N" format is 32 hex digits, the shape the md5 rule asks for.
    /// </summary>
    private static string NewMd5() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task InspectImage_finds_words_charges_quota_and_caches()
    {
        var user = StoreHost.CreateUser();
        await QuotaOf(user, grant: 2);
        var md5 = NewMd5();
        var reply = await host.Post("/api/CloudGoods/InspectImage", new { userName = user, md5, image = Words });
        Assert.Equal(["STAINLESS CUP", "FREE SHIPPING"], reply.GetProperty("data").EnumerateArray().Select(x => x.GetString()));
        // Granted 2 and charged one inspection, so 1 is left.
        Assert.Equal(1, await QuotaOf(user));
        // The recognition result is stored in the cache table under the md5 key.
        Assert.Contains("STAINLESS CUP", (string)StoreHost.Scalar("SELECT RecognitionResult FROM store.image_analysis_cache WHERE CacheKey = @p0", md5)!);

        // The same md5 answers from the cache, whatever image comes with it.
        var blank = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "words.png"))[..64]);
        // The uppercased md5 still finds the cached entry, so the key is expected to match
        // regardless of case.
        var cached = await host.Post("/api/CloudGoods/InspectImage", new { userName = user, md5 = md5.ToUpperInvariant(), image = blank });
        Assert.Equal(["STAINLESS CUP", "FREE SHIPPING"], cached.GetProperty("data").EnumerateArray().Select(x => x.GetString()));

        // A cached answer is charged too: without quota it is refused, not answered empty.
        var unpaid = await host.Post("/api/CloudGoods/InspectImage", new { userName = StoreHost.CreateUser(), md5, image = blank });
        // 2001 is the code for missing quota.
        Assert.Equal(2001, unpaid.GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task InspectImage_without_quota_is_refused()
    {
        var reply = await host.Post("/api/CloudGoods/InspectImage", new { userName = StoreHost.CreateUser(), md5 = NewMd5(), image = Words });
        Assert.Equal(2001, reply.GetProperty("code").GetInt32());
        Assert.Equal("AI检测可用数量为0", reply.GetProperty("msg").GetString());
    }

    [Fact]
    public async Task InspectImage_rules_refuse_bad_md5_base64_and_file_type()
    {
        var user = StoreHost.CreateUser();
        async Task<string?> Message(string md5, string image) =>
            (await host.Post("/api/CloudGoods/InspectImage", new { userName = user, md5, image })).GetProperty("msg").GetString();
        // "abc" is too short to be a 32-digit key.
        Assert.Equal("md5 必须是 32 位十六进制缓存键。", await Message("abc", Words));
        // '*' lies outside the Base64 alphabet.
        Assert.Equal("image 必须是有效的 Base64 字符串。", await Message(NewMd5(), "not*base64"));
        // The text decodes as Base64 but is not one of the accepted image types.
        Assert.Equal("请上传 JPEG、PNG 或 WebP 图片。", await Message(NewMd5(), Convert.ToBase64String("plain text, not an image"u8.ToArray())));
    }
}
