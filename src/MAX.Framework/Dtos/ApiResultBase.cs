/*
 * Base shape for API responses: a result code that defaults to success, an optional message and
 * trace id, and Success derived from the code.
 */
using System.Text.Json.Serialization;

namespace MAX.Framework.Dtos;

public abstract class ApiResultBase
{
    public int Code { get; init; } = ResultCode.Success;
    public string? Msg { get; init; }
    /// <summary>
    /// A null trace id is left out of the serialized JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TraceId { get; init; }
    /// <summary>
    /// Success holds only for code 200.
    /// </summary>
    public bool Success => Code == ResultCode.Success;
}
