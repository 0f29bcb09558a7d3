/*
 * Holds the transactional ORM in an AsyncLocal, so it flows into awaited code of the same call
 * chain while concurrent requests each see their own value. Enter sets the value, and disposing
 * the returned scope clears it.
 */
using FreeSql;

namespace MAX.Framework.Mediation;

public sealed class UnitOfWorkExecutionContext
{
    private readonly AsyncLocal<IFreeSql?> _current = new();
    /// <summary>
    /// Throws when read outside an Enter scope.
    /// </summary>
    public IFreeSql Orm => _current.Value
        ?? throw new InvalidOperationException("当前操作必须在事务管道内执行");
    public bool IsActive => _current.Value is not null;

    internal IDisposable Enter(IFreeSql orm)
    {
        if (IsActive)
        {
            throw new InvalidOperationException(
                "不支持嵌套事务命令，请在同一个命令处理器内完成事务操作");
        }
        _current.Value = orm;
        return new ExecutionScope(this);
    }

    private sealed class ExecutionScope(UnitOfWorkExecutionContext context) : IDisposable
    {
        public void Dispose() => context._current.Value = null;
    }
}
