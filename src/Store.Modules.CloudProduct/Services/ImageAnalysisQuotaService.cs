/*
 * Calls an external HTTP service to consume or read a user's image-analysis quota. The constructor
 * reads the base URL and key from plugin configuration and rejects a non-HTTP(S) URL or an empty
 * key. It then builds the one HttpClient that both calls reuse and Dispose releases. Each call
 * validates the request and posts with no body, passing token and username in the query string. A
 * result that is not successful becomes an AppException carrying the service's message.
 */
using System.Text.Json;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using MAX.Framework.Validation;
using MAX.Plugins;
using Microsoft.AspNetCore.WebUtilities;
using Store.Modules.CloudProduct.Dtos;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// 图片解析额度同步服务
/// </summary>
public sealed class ImageAnalysisQuotaService : IDisposable
{
    private readonly HttpClient client;
    private readonly PluginContext<CloudProductPlugin> context;

    /// <summary>
    /// Sent as the token query parameter on every call.
    /// </summary>
    private readonly string ApiKey;

    /// <summary>
    /// 初始化服务
    /// </summary>
    /// <param name="context">插件配置方法访问器</param>
    public ImageAnalysisQuotaService(PluginContext<CloudProductPlugin> context)
    {
        this.context = context;
        var baseUrl = context.RequireConfiguration("ImageAnalysisQuota:Url");
        ApiKey = context.RequireConfiguration("ImageAnalysisQuota:APIKey");
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("ImageAnalysisQuota:Url 必须是 HTTP 或 HTTPS 站点地址。");
        if (string.IsNullOrEmpty(ApiKey)) throw new InvalidOperationException("ApiKey 不能为空");
        // The five-minute pooled lifetime makes long-lived connections reopen, which picks up DNS
        // changes. With redirects off, a 3xx reply is not followed and fails
        // EnsureSuccessStatusCode.
        client = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = false
        })
        {
            BaseAddress = baseUri
        };
    }

    /// <summary>
    /// 释放HTTP客户端资源
    /// </summary>
    public void Dispose() => client.Dispose();

    /// <summary>
    /// 消耗用户图片解析次数
    /// </summary>
    /// <param name="request">额度操作请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功</returns>
    public async Task<bool> UseImageAnalysisQuotaAsync(UseImageAnalysisQuotaRequest request,
        CancellationToken cancellationToken = default)
    {
        RequestValidator.Validate(request);

        var requestUrl = QueryHelpers.AddQueryString("/wxxd_user/UseImageAnalysisQuota", new Dictionary<string, string>
        {
            ["token"] = ApiKey,
            ["username"] = request.UserName
        });

        using var response = await client.PostAsync(requestUrl, content: null, cancellationToken);
        // A non-2xx status throws before the body is read.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // Default options match property names case-sensitively, unlike the quota read below, so
        // the JSON names must match ApiResult exactly.
        var result = JsonSerializer.Deserialize<ApiResult>(json);
        if (result is not null && result.Success)
        {
            return true;
        }

        // A JSON body of null also lands here, with a null message.
        throw new AppException(result?.Msg, ResultCode.BusinessError);
    }

    /// <summary>
    /// 获取用户图片解析额度
    /// </summary>
    /// <param name="request">额度操作请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>当前可用额度</returns>
    public async Task<int> GetUserImageAnalysisQuota(UseImageAnalysisQuotaRequest request,
        CancellationToken cancellationToken = default)
    {
        RequestValidator.Validate(request);

        var requestUrl = QueryHelpers.AddQueryString("/wxxd_user/GetUserImageAnalysisQuota", new Dictionary<string, string>
        {
            ["token"] = ApiKey,
            ["username"] = request.UserName
        });

        using var response = await client.PostAsync(requestUrl, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        // Case-insensitive matching lets lower-case JSON names bind to ApiResult<int>.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var result = JsonSerializer.Deserialize<ApiResult<int>>(json, options);
        if (result is not null && result.Success)
        {
            return result.Data;
        }

        throw new AppException(result?.Msg, ResultCode.BusinessError);
    }
}
