/*
 * An exception that carries a numeric result code, which is ResultCode.BusinessError unless the
 * thrower passes another.
 */
using MAX.Framework.Dtos;

namespace MAX.Framework.Commons;

public class AppException : Exception
{
    public int Code { get; }

    public AppException(string message, int code = ResultCode.BusinessError) : base(message)
    {
        Code = code;
    }
}
