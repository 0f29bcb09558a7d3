/*
 * Sends one image to a chat-style completion endpoint as a base64 data URL, together with a fixed
 * prompt for recognizing text and brands, and returns the model's reply parsed as a JSON string
 * array. The constructor reads the required model name and endpoint from configuration and looks
 * for an API key in configuration and then in an environment variable. It builds a single
 * long-lived HttpClient that AnalyzeAsync reuses and Dispose releases. A missing key does not stop
 * construction; AnalyzeAsync throws instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MAX.Core.DependencyInjection;
using MAX.Plugins;

using Store.Modules.CloudProduct.Contracts;

namespace Store.Modules.CloudProduct.Providers;

/// <summary>通过阿里百炼 Qwen 兼容 OpenAPI 识别图片文字。</summary>
public sealed class QwenInspectionIntegration : IInspectionIntegration, ISingletonDependency, IDisposable
{
    /// <summary>
    /// Created once per instance and shared by every AnalyzeAsync call; it carries the base address
    /// and the Authorization header.
    /// </summary>
    private readonly HttpClient client;
    private readonly string model;
    /// <summary>
    /// AnalyzeAsync parses the reply directly as a JSON string array, so the output rules at the
    /// end of this prompt are what keep that parsing working.
    /// </summary>
    private const string Prompt = """
你是图像品牌与文字识别引擎。请识别图片中的文字和品牌 Logo，并严格按下方规则输出。

【识别范围】
- 所有可见文字（标题、正文、按钮文字、标签、说明等），原样识别输出。
- 品牌 Logo：识别 Logo 对应的品牌，输出品牌中文名（不输出 Logo 上的原始英文/字母）。
- 图片、图标、二维码、条形码、分隔线等非文字非品牌元素：忽略，不输出。

【Logo 处理规则】
- 遇到品牌 Logo 时，不要输出 Logo 上的原始英文/字母。
- 必须输出该品牌对应的中文品牌名。
- 示例：
* 看到 "ERKE" 或鸿鹄图形 → 输出 "鸿星尔克"
* 看到 "Nike" 或钩子图形 → 输出 "耐克"
* 看到 "Adidas" 或三叶草/三条纹 → 输出 "阿迪达斯"
* 看到 "Li-Ning" 或李宁图形 → 输出 "李宁"
* 看到 "ANTA" 或安踏图形 → 输出 "安踏"
* 看到 "Xtep" 或特步图形 → 输出 "特步"
* 看到 "361°" → 输出 "361度"
- 如遇无法识别为已知品牌的 Logo，输出 "未知品牌"。
- 如 Logo 上同时有中英文，优先输出中文品牌名。

【品牌名归一化规则（重要）】
- 输出的品牌必须是一个独立、纯净的品牌名，不能包含子品牌、系列名、品类词、修饰词，也不能用连接符拼接。
- 子品牌或系列要归并到主品牌，只输出主品牌名。
- 正例：
* "安踏儿童" → 输出 "安踏"（不要输出 "安踏儿童"）
* "安踏冠军系列" → 输出 "安踏"
* "Nike Air" / "耐克 Air" → 输出 "耐克"
* "Adidas Originals" / "阿迪达斯三叶草" → 输出 "阿迪达斯"
* "李宁中国李宁" → 输出 "李宁"
* "鸿星尔克ERKE" → 输出 "鸿星尔克"
- 反例（禁止输出）：
* "安踏儿童"、"安踏-儿童"、"安踏 儿童"、"安踏(儿童)"
* "耐克/Nike"、"阿迪达斯 Adidas"
- 禁止使用 "/"、"-"、"·"、空格、括号等连接符拼接多个名称。

【输出要求】
1. 只输出一个 JSON 字符串数组，不要输出对象、markdown 代码块、解释性文字或多余内容。
2. 格式固定为：["文字1", "文字2", "文字3", ...]
3. 按从上到下、从左到右的阅读顺序排列。
4. 每个元素只包含文字本身，不包含类型、坐标等额外字段。
5. 文字中的双引号需转义（\"），确保输出是合法 JSON。
6. 若图中没有任何可识别文字或品牌，输出 []。
""";

    public QwenInspectionIntegration(PluginContext<CloudProductPlugin> context)
    {
        model = context.RequireConfiguration("ProductInspection:Model");
        var endpoint = new Uri(context.RequireConfiguration("ProductInspection:Endpoint"));
        var apiKey = context.Configuration["ProductInspection:ApiKey"];
        // An empty or whitespace configuration value falls back to the DASHSCOPE_API_KEY
        // environment variable; if both are empty, no Authorization header is set.
        if (string.IsNullOrWhiteSpace(apiKey)) apiKey = Environment.GetEnvironmentVariable("DASHSCOPE_API_KEY");
        // Recycling pooled connections every five minutes lets a long-lived client pick up DNS
        // changes; the ten-minute timeout leaves room for slow model responses.
        client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        { BaseAddress = endpoint, Timeout = TimeSpan.FromMinutes(10) };
        if (!string.IsNullOrWhiteSpace(apiKey)) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    public void Dispose() => client.Dispose();

    public async Task<string[]> AnalyzeAsync(Stream image, string mediaType, CancellationToken cancellationToken)
    {
        // A missing Authorization header is the only sign that no key was found at construction
        // time.
        if (client.DefaultRequestHeaders.Authorization is null) throw new InvalidOperationException("请配置 ProductInspection:ApiKey 或 DASHSCOPE_API_KEY。");
        using var buffer = new MemoryStream();
        await image.CopyToAsync(buffer, cancellationToken);
        // GetBuffer can return an array longer than the data written, so only the first Length
        // bytes are encoded; for example, "image/png" yields "data:image/png;base64,...".
        var url = "data:" + mediaType + ";base64," + Convert.ToBase64String(buffer.GetBuffer(), 0, (int)buffer.Length);
        // The empty relative URI posts to the configured endpoint itself; stream=false asks for
        // one complete JSON body rather than chunks.
        using var response = await client.PostAsJsonAsync("", new
        {
            model,
            messages = new object[] { new { role = "user", content = new object[] { new { type = "image_url", image_url = new { url } }, new { type = "text", text = Prompt } } } },
            stream = false,
            enable_thinking = false
        }, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken);
        // Takes the first choice's message text; a missing property throws KeyNotFoundException,
        // and a missing choice throws IndexOutOfRangeException.
        var content = body!.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        // The message text is itself JSON and is parsed a second time, so any extra prose or code
        // fences around the array cause a JsonException.
        var words = JsonSerializer.Deserialize<string[]>(content ?? throw new JsonException("模型未返回识别内容。"));
        // A literal null reply, or an array with null elements, is rejected, so callers get only
        // non-null strings.
        if (words is null || words.Any(word => word is null)) throw new JsonException("模型必须返回 JSON 字符串数组。");
        return words;
    }
}
