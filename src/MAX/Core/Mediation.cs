/*
 * Attribute that attaches ordered MediatR pipeline behaviors to request classes, plus a validation
 * contract for requests.
 */
using System.Runtime.CompilerServices;

namespace MAX.Core.Mediation;

/// <summary>
/// 为请求类型声明一个 MediatR 管道；同一请求可声明多个，按所在行号排序。
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class MediatRBehaviorAttribute(Type behaviorType, [CallerLineNumber] int lineNumber = 0) : Attribute
{
    public Type BehaviorType { get; } = behaviorType;
    /// <summary>
    /// The compiler fills in the attribute's source line when it is omitted.
    /// </summary>
    public int LineNumber { get; } = lineNumber;
}

/// <summary>
/// 可校验的请求：校验失败时抛出异常。
/// </summary>
public interface IValidatableRequest
{
    void Validate();
}
