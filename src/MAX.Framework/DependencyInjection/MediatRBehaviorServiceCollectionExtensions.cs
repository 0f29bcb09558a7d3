/*
 * Scans the given assemblies for request types marked with MediatRBehaviorAttribute and turns each
 * attribute into a transient IPipelineBehavior registration for that request and its response
 * type. Each marked type is validated first: it must be concrete and closed, implement exactly one
 * IRequest<T>, and use distinct line numbers and behavior types. Any violation throws during
 * registration. Attributes are ordered by LineNumber, so behaviors are registered in declaration
 * order. Core mediator services are added only when absent, and the behavior descriptors are added
 * after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MAX.Core.Mediation;
using MAX.Framework.Mediation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MAX.Framework.DependencyInjection;

/// <summary>
/// 负责在显式指定的程序集范围内发现以特性声明的 MediatR 管道并注册。
/// 当请求未声明管道时，ServiceFactory 由服务提供器返回空集合，由 Mediator 直接分发请求。
/// </summary>
public static class MediatRBehaviorServiceCollectionExtensions
{
    public static IServiceCollection AddMediatRAttributedBehaviors(
        this IServiceCollection services,
        params Assembly[] assemblies)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assemblies);

        var descriptors = new List<ServiceDescriptor>();
        // Distinct makes an assembly passed twice be scanned only once, and DefinedTypes also
        // yields non-public types.
        foreach (var type in assemblies.Distinct().SelectMany(a => a.DefinedTypes))
        {
            var attributes = type.GetCustomAttributes<MediatRBehaviorAttribute>(inherit: false)
                .OrderBy(a => a.LineNumber)
                .ToArray();
            if (attributes.Length == 0)
            {
                continue;
            }

            if (type.IsAbstract || type.ContainsGenericParameters)
            {
                throw new InvalidOperationException($"{type.FullName} 必须是具体的闭合请求类型。");
            }

            // Collects the response types of every IRequest<> interface, so a request implementing
            // both IRequest<A> and IRequest<B> yields two entries and is rejected below.
            var requestInterfaces = type.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
                .Select(i => i.GetGenericArguments()[0])
                .Distinct()
                .ToArray();
            if (requestInterfaces.Length != 1)
            {
                throw new InvalidOperationException($"{type.FullName} 必须实现唯一的 IRequest<TResponse>（无返回值使用 IRequest）。");
            }

            if (attributes.GroupBy(a => a.LineNumber).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException($"{type.FullName} 的管道特性必须独占一行，不能使用相同的行号。");
            }

            // 同一请求在同一层内不应重复声明完全相同的管道类型。
            if (attributes.GroupBy(a => a.BehaviorType).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException($"{type.FullName} 重复声明了同一个管道。");
            }

            // For a request Foo implementing IRequest<Bar>, the contract is IPipelineBehavior<Foo,
            // Bar>, the service type under which every behavior of Foo is registered.
            var contract = typeof(IPipelineBehavior<,>).MakeGenericType(type.AsType(), requestInterfaces[0]);
            foreach (var attribute in attributes)
            {
                var behaviorType = attribute.BehaviorType;
                if (behaviorType.IsGenericTypeDefinition)
                {
                    if (behaviorType.GetGenericArguments().Length != 2)
                    {
                        throw new InvalidOperationException(
                            $"开放泛型管道 {behaviorType} 必须具有 TRequest、TResponse 两个泛型参数。");
                    }

                    try
                    {
                        // An open behavior like Behavior<TRequest, TResponse> is closed over the
                        // request and response types, and MakeGenericType throws ArgumentException
                        // when a generic constraint is not met.
                        behaviorType = behaviorType.MakeGenericType(type.AsType(), requestInterfaces[0]);
                    }
                    catch (ArgumentException ex)
                    {
                        throw new InvalidOperationException(
                            $"管道 {behaviorType} 的泛型约束与请求 {type.FullName} 不匹配。",
                            ex);
                    }
                }

                if (!behaviorType.IsClass || behaviorType.IsAbstract || behaviorType.ContainsGenericParameters
                    || !contract.IsAssignableFrom(behaviorType))
                {
                    throw new InvalidOperationException(
                            $"管道 {behaviorType.FullName} 必须是实现 {contract} 的具体闭合类型。");
                }

                // Descriptors are only collected here and added after every type has passed
                // validation, so a failure leaves the service collection unchanged.
                descriptors.Add(ServiceDescriptor.Transient(contract, behaviorType));
            }
        }

        services.TryAddSingleton<UnitOfWorkExecutionContext>();
        // The method group binds GetRequiredService as the delegate MediatR uses to resolve
        // handlers and behavior collections.
        services.TryAddTransient<ServiceFactory>(provider => provider.GetRequiredService);
        services.TryAddTransient<IMediator, Mediator>();
        services.TryAddTransient<ISender>(provider => provider.GetRequiredService<IMediator>());
        services.TryAddTransient<IPublisher>(provider => provider.GetRequiredService<IMediator>());
        foreach (var descriptor in descriptors)
        {
            // TryAddEnumerable skips a descriptor whose service and implementation pair is already
            // registered, so a second call does not duplicate behaviors, and addition order is the
            // order the container returns them.
            services.TryAddEnumerable(descriptor);
        }
        return services;
    }
}
