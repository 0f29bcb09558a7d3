/*
 * Calls the request's own Validate before the next pipeline step. It applies only to requests
 * implementing IValidatableRequest, and an exception from Validate stops the request before it
 * reaches the handler.
 */
using MAX.Core.Mediation;
using System.Threading;
using System.Threading.Tasks;
using MediatR;

namespace MAX.Framework.Mediation;

public sealed class ValidationBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull, IRequest<TResponse>, IValidatableRequest
{
    public Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken
        , RequestHandlerDelegate<TResponse> next)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        request.Validate();

        return next();
    }
}
