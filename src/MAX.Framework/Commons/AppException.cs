namespace MAX.Framework.Commons;

public class AppException : Exception
{
    public int Code { get; }

    /// <summary>
    /// Defaults to business error code 2001 when the caller gives none.
    /// </summary>
    public AppException(string message, int code = 2001) : base(message)
    {
        Code = code;
    }
}
