/*
 * Wraps each MediatR request in one FreeSql unit of work. Its transaction starts before the
 * handler runs and is committed only if the handler returns without error and no cancellation was
 * requested. The unit of work's ORM is published through UnitOfWorkExecutionContext, and a request
 * arriving while one is already active is refused.
 */
using FreeSql;
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace MAX.Framework.Mediation;

public sealed class TransactionBehavior<TRequest, TResponse>(
    IFreeSql freeSql, UnitOfWorkExecutionContext context) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull, IRequest<TResponse>
{
    public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken,
        RequestHandlerDelegate<TResponse> next)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (context.IsActive)
        {
            throw new InvalidOperationException(
                "不支持嵌套事务命令，请在同一个命令处理器内完成事务操作");
        }

        using var work = freeSql.CreateUnitOfWork();
        work.GetOrBeginTransaction();
        // Declared after the unit of work, so it is disposed first and the context is cleared
        // before the unit of work is released.
        using var execution = context.Enter(work.Orm);
        var response = await next();
        cancellationToken.ThrowIfCancellationRequested();
        // When next throws or cancellation fires, this line is skipped and the unit of work is
        // disposed without a commit.
        work.Commit();

        return response;
    }
}
