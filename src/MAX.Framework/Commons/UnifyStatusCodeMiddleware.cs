/*
 * Wraps responses to paths under /api in a uniform ApiResult JSON envelope. Requests judged to be
 * file transfers by size, Range header or Accept skip buffering. All other requests have their
 * body redirected into a pooled RecyclableMemoryStream while the rest of the pipeline runs.
 * Afterwards, a file-like response content type or a 2xx with a body is copied through unchanged.
 * Anything else, including an unhandled exception logged as 500, is rewritten as HTTP 200 JSON
 * whose code and message come from MapStatusCode; the three passthrough checks share one prefix
 * list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IO;
using System.Text.Json;
using MAX.Framework.Dtos;

namespace MAX.Framework.Commons
{
    /// <summary>
    /// 统一响应状态码中间件
    /// 放在 app.UseAuthentication() / app.UseAuthorization() 之后，确保 401/403 也能被捕获
    /// 使用 RecyclableMemoryStream 缓冲响应体
    /// </summary>
    internal class UnifyStatusCodeMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<UnifyStatusCodeMiddleware> _logger;

        /// <summary>
        /// RecyclableMemoryStreamManager 应使用静态单例避免内存浪费
        /// </summary>
        private static readonly RecyclableMemoryStreamManager _streamManager = new();

        /// <summary>
        /// 直接透传、不做包装的内容类型前缀
        /// </summary>
        private static readonly string[] _passthroughPrefixes =
        {
            "image/",
            "audio/",
            "video/",
            "application/octet-stream",
            "application/zip",
            "application/pdf",
            "application/x-msdownload",
            "text/event-stream"
        };

        public UnifyStatusCodeMiddleware(RequestDelegate next, ILogger<UnifyStatusCodeMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches "/api" and "/api/users" but not "/apidocs", so only
            // whole-segment API paths are buffered and wrapped.
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await _next(context);
                return;
            }

            // 1.1 内容协商：Accept 包含 image/ 等直接透传，不被 ApiResult 包装
            var accept = context.Request.Headers.Accept.ToString();
            // A passthrough here never swaps the body stream, so large uploads and downloads go
            // straight to the client instead of being held in memory.
            if (IsPassthroughByRequest(context) || IsPassthroughByAccept(accept))
            {
                await _next(context);
                return;
            }

            // 1.2 使用 RecyclableMemoryStream 缓冲响应体
            var originalBody = context.Response.Body;
            // From here on, downstream writes land in the buffer. The original stream is put back
            // before anything reaches the client, and the using returns the buffer to the manager
            // when the method ends.
            using var buffer = _streamManager.GetStream();
            context.Response.Body = buffer;

            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "未处理异常: {Path}", context.Request.Path);
                // Truncating drops any partial output, so the 500 is wrapped as ServerError with
                // no Data instead of carrying a fragment of the failed response.
                buffer.SetLength(0);
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            }

            var statusCode = context.Response.StatusCode;

            // 1.1 响应内容协商兜底：图片/文件原样透传，绕过包装
            if (IsPassthroughByResponseContentType(context.Response.ContentType ?? ""))
            {
                // This check runs after downstream finishes: a controller returning "image/png" or
                // "application/pdf; name=x" starts with a listed prefix, so its bytes and status
                // are forwarded unwrapped.
                buffer.Position = 0;
                context.Response.Body = originalBody;
                await buffer.CopyToAsync(originalBody);
                return;
            }

            // 2. 处理后续管道已经设置好 body 的情况（如 UnsupportedMediaTypeHandlingMiddleware）
            if (statusCode >= StatusCodes.Status200OK && statusCode < StatusCodes.Status300MultipleChoices)
            {
                // 若下游（控制器/异常处理中间件）已写入响应体，直接透传
                if (buffer.Length > 0)
                {
                    // A 2xx with content is treated as final and copied as-is, so wrapping only
                    // reaches empty 2xx responses and every non-2xx status.
                    buffer.Position = 0;
                    context.Response.Body = originalBody;
                    await buffer.CopyToAsync(originalBody);
                    return;
                }
            }

            // 3. 构建统一响应（供 401/403 等无响应体的场景使用）
            var (code, message) = MapStatusCode(statusCode);
            // MapStatusCode has no 2xx case, so a 204 would come back as Fail with "请求失败(204)";
            // the success values replace it.
            if (statusCode is >= StatusCodes.Status200OK and < StatusCodes.Status300MultipleChoices)
            {
                code = ResultCode.Success;
                message = "success";
            }
            // For 2xx with an empty body the client gets ApiResult.Ok(); otherwise the mapped
            // business code, e.g. 429 becomes Fail (500) with "请求过于频繁". A JSON error body
            // written downstream, such as a 400 validation problem, is kept as Data.
            buffer.Position = 0;
            // Position was reset above so deserialization reads from the start. A JSON body such
            // as application/problem+json is parsed into Data, while an empty or non-JSON body
            // leaves Data null.
            var data = buffer.Length > 0 && (context.Response.ContentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase)
                ? await JsonSerializer.DeserializeAsync<JsonElement>(buffer) : (JsonElement?)null;
            object result = statusCode is >= StatusCodes.Status200OK and < StatusCodes.Status300MultipleChoices ? ApiResult.Ok() : ApiResult.Fail(message, data, code);

            context.Response.Body = originalBody;
            // Every wrapped response leaves with HTTP 200, so the original status survives only as
            // the business code in the body. The buffered length no longer matches the new body,
            // hence ContentLength is cleared.
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength = null;
            context.Response.Headers.Remove("WWW-Authenticate");

            // 4. 使用 CamelCase 与前端对齐
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // Written to originalBody, which was restored above, with camelCase property names.
            await context.Response.WriteAsJsonAsync(result, jsonOptions);
        }

        /// <summary>
        /// 请求阶段判断是否直接透传
        /// </summary>
        private static bool IsPassthroughByRequest(HttpContext context)
        {
            // 上传文件/大内容——避免被缓冲
            if (context.Request.ContentLength is > 1_000_000)
                return true;

            // 范围请求一般用于下载文件
            if (context.Request.Headers.ContainsKey("Range"))
                return true;

            return false;
        }

        /// <summary>
        /// 基于 Accept 的内容类型判断
        /// </summary>
        private static bool IsPassthroughByAccept(string accept)
        {
            if (string.IsNullOrEmpty(accept))
                return false;

            foreach (var prefix in _passthroughPrefixes)
            {
                if (accept.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 基于响应 Content-Type 的内容判断
        /// 如果响应的 Content-Type 命中前缀，则认为是文件/图片响应，直接透传
        /// </summary>
        private static bool IsPassthroughByResponseContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;
            foreach (var prefix in _passthroughPrefixes)
            {
                // Uses StartsWith against the response type, so parameters after the prefix still
                // match, while a type that merely contains a prefix does not.
                if (contentType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 解析原始 HTTP 状态码到业务码
        ///  状态码  业务码	消息
        ///  400	 1001	请求参数错误
        ///  401	 401	未授权，请先登录
        ///  403	 403	禁止访问
        ///  404	 404	资源不存在
        ///  405	 500	请求方法不允许
        ///  429	 500	请求过于频繁
        ///  500	 5000	服务器内部错误
        ///  502	 5000	网关错误
        ///  503	 5000	服务暂不可用
        ///  504	 5000	网关超时
        /// </summary>
        private static (int Code, string Message) MapStatusCode(int statusCode)
        {
            // 405, 429 and any unlisted status share Fail (500), while 500/502/503/504 use
            // ServerError (5000). For example, 418 falls to default as Fail with "请求失败(418)".
            switch (statusCode)
            {
                case StatusCodes.Status400BadRequest:
                    return (ResultCode.ValidationError, "请求参数错误");
                case StatusCodes.Status401Unauthorized:
                    return (ResultCode.Unauthorized, "未授权，请先登录");
                case StatusCodes.Status403Forbidden:
                    return (ResultCode.Forbidden, "禁止访问");
                case StatusCodes.Status404NotFound:
                    return (ResultCode.NotFound, "资源不存在");
                case StatusCodes.Status405MethodNotAllowed:
                    return (ResultCode.Fail, "请求方法不允许");
                case StatusCodes.Status429TooManyRequests:
                    return (ResultCode.Fail, "请求过于频繁");
                case StatusCodes.Status500InternalServerError:
                    return (ResultCode.ServerError, "服务器内部错误");
                case StatusCodes.Status502BadGateway:
                    return (ResultCode.ServerError, "网关错误");
                case StatusCodes.Status503ServiceUnavailable:
                    return (ResultCode.ServerError, "服务暂不可用");
                case StatusCodes.Status504GatewayTimeout:
                    return (ResultCode.ServerError, "网关超时");
                default:
                    return (ResultCode.Fail, $"请求失败({statusCode})");
            }
        }
    }
}
