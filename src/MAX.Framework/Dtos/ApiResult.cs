/*
 * Defines the response envelope in two forms: a generic one carrying typed Data, and a non-generic
 * one whose Data is always null. Both are built through Ok and Fail factories, and the Fail
 * factories reject the success code. The non-generic result converts implicitly to the generic
 * one, keeping the code, message and trace id and leaving Data at its default.
 */
namespace MAX.Framework.Dtos;

using System.Text.Json.Serialization;

public class ApiResult<T> : ApiResultBase
{
    /// <summary>
    /// 返回数据体
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public T? Data { get; init; }

    // 隐式类型转换运算符，保留成功/失败语义
    public static implicit operator ApiResult<T>(ApiResult result)
    {
        // This lets a method returning ApiResult<T> return ApiResult.Fail(...) directly, and a
        // null result throws instead of producing an empty envelope.
        ArgumentNullException.ThrowIfNull(result);
        return new ApiResult<T>
        {
            Code = result.Code,
            Msg = result.Msg,
            TraceId = result.TraceId,
            Data = default,
        };
    }

    // 静态工厂方法
    public static ApiResult<T> Ok(T? data, string msg = "操作成功")
    {
        return new ApiResult<T> { Code = ResultCode.Success, Data = data, Msg = msg };
    }

    public static ApiResult<T> Fail(string msg = "操作失败", int code = ResultCode.Fail, T? data = default)
    {
        ApiResult.ValidateFailureCode(code);
        return new ApiResult<T> { Code = code, Msg = msg, Data = data };
    }
}

public class ApiResult : ApiResultBase
{
    /// <summary>
    /// 返回数据体（为空时也序列化）
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public object? Data => null;

    // 静态工厂方法
    /// <summary>
    /// 成功响应（携带数据）
    /// </summary>
    /// <typeparam name="T">数据类型</typeparam>
    /// <param name="data">响应数据</param>
    /// <param name="msg">成功消息，默认 "操作成功"</param>
    /// <returns>泛型成功响应</returns>
    public static ApiResult<T> Ok<T>(T? data, string msg = "操作成功")
        => ApiResult<T>.Ok(data, msg);

    /// <summary>
    /// Unlike the non-generic Fail, msg and data come first here, and the call reorders them for
    /// ApiResult&lt;T&gt;.Fail.
    /// </summary>
    public static ApiResult<T> Fail<T>(string msg, T? data, int code = ResultCode.Fail)
        => ApiResult<T>.Fail(msg, code, data);

    public static ApiResult Ok()
    {
        return new ApiResult { Code = ResultCode.Success, Msg = "操作成功" };
    }

    public static ApiResult Fail(string msg = "操作失败", int code = ResultCode.Fail, string? traceId = null)
    {
        ValidateFailureCode(code);
        return new ApiResult { Code = code, Msg = msg, TraceId = traceId };
    }

    /// <summary>
    /// Only ResultCode.Success is refused, so any other code, including unknown ones, is accepted
    /// as a failure.
    /// </summary>
    internal static void ValidateFailureCode(int code)
    {
        if (code == ResultCode.Success)
        {
            throw new ArgumentOutOfRangeException(nameof(code), code, "失败响应不能使用成功状态码。");
        }
    }
}
