/*
 * Response envelope carrying a success flag, optional data and message.
 */
namespace MAX.Core.Commons;

/// <summary>
/// 操作结果。
/// </summary>
public class Result
{
    public bool Success { get; set; }
    public object? Data { get; set; }
    public string? Msg { get; set; }
}
