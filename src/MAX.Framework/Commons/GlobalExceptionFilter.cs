/*
 * Turns any exception that escapes an MVC action into an ApiResult failure sent with HTTP 200, so
 * clients read the outcome from the result code rather than from the HTTP status. Known exception
 * types map to their own codes and messages. Anything else gets ServerError, and its raw message
 * is exposed only in the Development environment. Every exception is logged under the request's
 * trace identifier, which is also placed in the result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using MAX.Framework.Dtos;

namespace MAX.Framework.Commons;

public class GlobalExceptionFilter : IExceptionFilter
{
    private readonly ILogger<GlobalExceptionFilter> _logger;
    private readonly IHostEnvironment _environment;

    public GlobalExceptionFilter(ILogger<GlobalExceptionFilter> logger, IHostEnvironment environment)
    {
        _logger = logger;
        _environment = environment;
    }

    public void OnException(ExceptionContext context)
    {
        var traceId = context.HttpContext.TraceIdentifier;

        // The arms are tested in order and the first match wins, so subclasses such as
        // ArgumentNullException take the ArgumentException arm.
        var result = context.Exception switch
        {
            AppException appEx => ApiResult.Fail(appEx.Message, appEx.Code, traceId),
            ArgumentException argEx => ApiResult.Fail(argEx.Message, ResultCode.ValidationError, traceId),
            ValidationException valEx => ApiResult.Fail(valEx.Message, ResultCode.ValidationError, traceId),
            UnauthorizedAccessException => ApiResult.Fail("未授权访问", ResultCode.Unauthorized, traceId),
            _ => ApiResult.Fail(_environment.IsDevelopment() ? context.Exception.Message : "服务器内部错误", ResultCode.ServerError, traceId)
        };

        _logger.LogError(context.Exception, "请求异常 TraceId: {TraceId}", traceId);

        // 统一返回 HTTP 200，错误信息由 ApiResult 承载。
        context.Result = new ObjectResult(result)
        {
            StatusCode = StatusCodes.Status200OK
        };
        // Marking the exception handled stops it from propagating, so the ObjectResult above
        // becomes the response.
        context.ExceptionHandled = true;
    }
}
