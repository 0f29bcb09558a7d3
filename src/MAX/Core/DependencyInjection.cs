/*
 * Declares the registration contracts. Three empty marker interfaces tag a class as singleton,
 * scoped or transient. IDependencyRegistrar is a hook for types that register services themselves,
 * and IServiceRegistrar is the lifetime-specific API those types call. Every registration method
 * requires reference types, and the implementation must be assignable to the service.
 */
namespace MAX.Core.DependencyInjection;

/// <summary>以单例注册实现类及其接口。</summary>
public interface ISingletonDependency;

/// <summary>以作用域注册实现类及其接口。</summary>
public interface IScopedDependency;

/// <summary>以瞬时注册实现类及其接口。</summary>
public interface ITransientDependency;

/// <summary>
/// 通过 <see cref="IServiceRegistrar"/> 注册服务的类型。
/// </summary>
public interface IDependencyRegistrar
{
    void Register(IServiceRegistrar registrar);
}

/// <summary>
/// 服务注册器：按生命周期注册服务，可带服务键。
/// </summary>
public interface IServiceRegistrar
{
    void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService;
    /// <summary>
    /// Only the singleton group accepts a ready instance, keyed or unkeyed; scoped and transient
    /// registrations take a type pair or a factory.
    /// </summary>
    void RegisterSingleton<TService>(TService instance) where TService : class;
    void RegisterSingleton<TService>(Func<IServiceProvider, TService> factory) where TService : class;
    void RegisterSingleton<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService;
    void RegisterSingleton<TService>(object serviceKey, TService instance) where TService : class;
    /// <summary>
    /// Keyed factories take an extra object parameter next to the provider, which the unkeyed
    /// factories do not have.
    /// </summary>
    void RegisterSingleton<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class;

    void RegisterScoped<TService, TImplementation>() where TService : class where TImplementation : class, TService;
    void RegisterScoped<TService>(Func<IServiceProvider, TService> factory) where TService : class;
    void RegisterScoped<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService;
    void RegisterScoped<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class;

    void RegisterTransient<TService, TImplementation>() where TService : class where TImplementation : class, TService;
    void RegisterTransient<TService>(Func<IServiceProvider, TService> factory) where TService : class;
    void RegisterTransient<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService;
    void RegisterTransient<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class;
}
