/*
 * Buffers the downstream response in a MemoryStream. When the resulting status is 415, the
 * buffered body is discarded and a 200 JSON ApiResult with ValidationError is written instead;
 * otherwise the buffer is copied to the original stream. On an exception the original stream is
 * restored before rethrowing.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using MAX.Framework.Dtos;

namespace MAX.Framework.Commons
{
    /// <summary>
    /// 将 UnsupportedMediaType 异常（415）包装成统一的 ApiResult 格式
    /// 放在 UnifyStatusCodeMiddleware 之前，确保原始响应被改写后再统一包装
    /// </summary>
    public class UnsupportedMediaTypeHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public UnsupportedMediaTypeHandlingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var originalBodyStream = context.Response.Body;
            using var memoryStream = new MemoryStream();
            context.Response.Body = memoryStream;

            try
            {
                await _next(context);
            }
            catch
            {
                // 下游抛出异常时恢复原始流，外层的异常处理才能写出响应
                context.Response.Body = originalBodyStream;
                throw;
            }

            // 如果 MediaType 反序列化失败（返回 415 Unsupported Media Type）
            if (context.Response.StatusCode == StatusCodes.Status415UnsupportedMediaType)
            {
                // Serialized with default options, so property names keep their declared casing
                // rather than the camelCase that UnifyStatusCodeMiddleware writes.
                var apiResult = ApiResult.Fail("请求参数格式不正确", ResultCode.ValidationError);
                var jsonStr = JsonSerializer.Serialize(apiResult);
                var bytes = System.Text.Encoding.UTF8.GetBytes(jsonStr);

                // Clear drops the headers and status set downstream. The buffered 415 body is
                // never copied, so only these bytes are sent.
                context.Response.Clear();
                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.ContentType = "application/json; charset=utf-8";
                // ContentLength is the exact UTF-8 byte count, not the character count.
                context.Response.ContentLength = bytes.Length;
                await originalBodyStream.WriteAsync(bytes);
                await originalBodyStream.FlushAsync();
            }
            else
            {
                // 非 415 错误，将内存流内容复制回原始流供后续中间件处理
                memoryStream.Seek(0, SeekOrigin.Begin);
                await memoryStream.CopyToAsync(originalBodyStream);
            }

            context.Response.Body = originalBodyStream;
        }
    }
}
