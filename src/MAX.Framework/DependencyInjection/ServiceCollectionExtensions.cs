/*
 * Bootstraps an ASP.NET Core host by scanning a set of assemblies for concrete classes and wiring
 * them into dependency injection and the request pipeline. AddStore resolves the assemblies and
 * hands them to AddStoreCore, which registers marker-interface services and runs modules, plugins
 * and startups in that order, then MediatR behaviors and controllers. Modules and startups are
 * kept in static fields, and plugins in a PluginRuntime singleton, so that UseStore can call their
 * pipeline hooks later. One shared instances dictionary ensures each discovered class is
 * instantiated at most once across all steps. UseStore must run after AddStore and after the
 * service provider is built.
 */
using MAX.Core.DependencyInjection; using MAX.Core.Reflections; using MAX.Framework.Commons; using MAX.Framework.DependencyInjection; using MAX.Framework.Dtos; using MAX.Framework.Interfaces; using MAX.Plugins; using Microsoft.AspNetCore.Builder; using Microsoft.AspNetCore.Http; using Microsoft.AspNetCore.Mvc; using Microsoft.Extensions.Configuration; using Microsoft.Extensions.DependencyInjection; using Microsoft.Extensions.Hosting; using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.Loader;
namespace MAX.Framework.DependencyInjection;
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Array order decides the lifetime: FirstOrDefault takes the first match, so a class
    /// implementing both IScopedDependency and ITransientDependency becomes Scoped.
    /// </summary>
    private static readonly Type[] DependencyMarkers = [typeof(ISingletonDependency), typeof(IScopedDependency), typeof(ITransientDependency)];
    /// <summary>
    /// Holds a lazy query that UseStore enumerates again; the captured instances dictionary makes
    /// the second pass return the same objects instead of new ones.
    /// </summary>
    private static IEnumerable<MAX.Core.Interfaces.IStartup> Startups = [];
    private static IEnumerable<IModule> Modules = [];
    public static IServiceCollection AddStore(this IHostApplicationBuilder host)
    {
        RunDebugStep("Logger", "注册日志服务", () => host.AddLogger());
        // ToArray fixes the assembly list so every step scans the same set; the empty dictionary
        // is the shared instance cache for modules, plugins and startups.
        var pluginPath = host.Configuration["Plugins:Path"]; var assemblies = StoreAppTypeFinder.Current.GetAssemblies(pluginPath).ToArray(); Dictionary<Type, object> instances = []; return AddStoreCore(host, assemblies, instances);
    }

    internal static IServiceCollection AddStoreCore(IHostApplicationBuilder host, IEnumerable<Assembly> assemblies, IDictionary<Type, object> instances)
    {
        // Step order matters: plain Add is used throughout, and Microsoft DI resolves the last
        // registration of a service type, so registrations from later steps win over earlier ones.
        RunDebugStep("DI", "注册依赖标记服务", () => RegisterDependencyMarkers(host.Services, assemblies));
        RunDebugStep("Module", "注册全部模块", () => RunModules(host, assemblies, instances));
        RunDebugStep("Plugin", "注册全部插件", () => RunPlugins(host, assemblies, instances));
        RunDebugStep("Startup", "初始化并注册启动服务", () => RunStartups(host.Services, assemblies, instances));
        RunDebugStep("MediatR", "按命令特性注册管道", () => host.Services.AddMediatRAttributedBehaviors(assemblies.ToArray()));
        // Model validation failures still answer with HTTP 200, carrying an ApiResult failure
        // whose message joins every error, for example "Name is required; Age is invalid".
        var mvcBuilder = host.Services.AddControllers(options=> { options.Filters.Add<GlobalExceptionFilter>(); options.Filters.Add<UnifyResultFilter>(); }).ConfigureApiBehaviorOptions(options => { options.InvalidModelStateResponseFactory = context => { var errors = context.ModelState.Where(e => e.Value?.Errors.Count > 0).SelectMany(e => e.Value!.Errors.Select(err => err.ErrorMessage)).ToList(); return new ObjectResult(ApiResult.Fail(string.Join("; ", errors), ResultCode.ValidationError, null)) { StatusCode = StatusCodes.Status200OK }; }; });
        // Adding each scanned assembly as an application part lets MVC discover controllers that
        // live in plugin assemblies.
        foreach (var assembly in assemblies) { mvcBuilder.AddApplicationPart(assembly); } return host.Services;
    }
    private static void RegisterDependencyMarkers(IServiceCollection services, IEnumerable<Assembly> assemblies)
    {
        foreach (var type in GetConcreteTypes(assemblies))
        {
            var marker = DependencyMarkers.FirstOrDefault(m => m.IsAssignableFrom(type)); if (marker is null) continue;
            var lifetime = marker == typeof(ISingletonDependency) ? ServiceLifetime.Singleton : marker == typeof(IScopedDependency) ? ServiceLifetime.Scoped : ServiceLifetime.Transient;
            // The class is registered as itself and again under each qualifying interface; these
            // are separate descriptors, so a singleton resolved by class and by interface yields
            // distinct instances.
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var serviceType in type.GetInterfaces())
            {
                // Marker interfaces and framework interfaces such as IDisposable are skipped, so
                // only application-defined contracts become service types.
                if (DependencyMarkers.Contains(serviceType) || IsSystemInterface(serviceType)) continue; services.Add(new ServiceDescriptor(serviceType, type, lifetime));
            }
        }
    }
    private static void RunStartups(IServiceCollection services, IEnumerable<Assembly> assemblies, IDictionary<Type, object> instances)
    {
        IServiceRegistrar registrar = new ServiceRegistrarProxy(services);
        // Plugins are excluded here because RunPlugins handles them; higher Priority runs first,
        // so 10 precedes 0.
        Startups = CreateInstances<MAX.Core.Interfaces.IStartup>(assemblies, instances).Where(s => s is not IPlugin).OrderByDescending(s => s.Priority);
        // Initialize and Register run per startup in one loop, so a lower-priority startup
        // initializes only after higher ones have already registered.
        foreach (var startup in Startups) { RunDebugStep("Startup", $"初始化 {startup.GetType().FullName}，Priority={startup.Priority}", startup.Initialize); RunDebugStep("Startup", "注册服务 " + startup.GetType().FullName, () => startup.Register(registrar)); }
    }
    private static void RunModules(IHostApplicationBuilder host, IEnumerable<Assembly> assemblies, IDictionary<Type, object> instances)
    {
        Modules = CreateInstances<IModule>(assemblies, instances).Where(m => m is not IPlugin).OrderByDescending(s => s.Priority);
        // Any AddModule failure is rethrown with the module's type name, aborting the remaining
        // modules.
        foreach (var module in Modules) { try { RunDebugStep("Module", $"注册 {module.GetType().FullName}，Priority={module.Priority}", () => module.AddModule(host)); } catch (Exception ex) { throw new InvalidOperationException($"模块 {module.GetType().FullName} 的 {nameof(IModule.AddModule)} 执行失败：{ex.Message}", ex); } }
    }

    private static IEnumerable<T> CreateInstances<T>(IEnumerable<Assembly> assemblies, IDictionary<Type, object> instances) where T : class
    {
        // As an iterator, nothing is created until the caller enumerates the result.
        foreach (var type in GetConcreteTypes(assemblies).Where(t => typeof(T).IsAssignableFrom(t)))
        {
            // Passing true allows non-public parameterless constructors; caching by type means a
            // class implementing several scanned interfaces is constructed once and shared.
            if (!instances.TryGetValue(type, out var instance)) { instance = Activator.CreateInstance(type, true) ?? throw new InvalidOperationException($"无法创建 {type.FullName} 的实例（需要有参数量为 0 的构造函数）。"); instances[type] = instance; }
            yield return (T)instance;
        }
    }

    /// <summary>
    /// Only instantiable types pass: classes that are neither abstract nor open generic
    /// definitions.
    /// </summary>
    private static IEnumerable<Type> GetConcreteTypes(IEnumerable<Assembly> assemblies) => assemblies.SelectMany(SafeGetTypes).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);

    private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
    }
    internal static IEnumerable<Assembly> GetApplicationAssemblies() => StoreAppTypeFinder.Current.GetAssemblies();

    /// <summary>
    /// 按 IPlugin.Priority 从高到低注册插件，并为每个插件注册以插件标识为键的 PluginContext 单例。
    /// </summary>
    private static void RunPlugins(IHostApplicationBuilder host, IEnumerable<Assembly> assemblies, IDictionary<Type, object> instances)
    {
        // Collects each plugin with its context; if registration fails partway, the contexts
        // gathered so far are disposed.
        PluginRuntime runtime = new();
        // Ids compare case-insensitively, so "Shop" and "shop" count as duplicates.
        HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
        try
        { 
            foreach (var plugin in CreateInstances<IPlugin>(assemblies, instances).OrderByDescending(p => p.Priority))
            {
                // RunModules and RunStartups skip IPlugin types, so this check is what rejects a
                // plugin that also claims those roles.
                if (plugin is IModule || plugin is MAX.Core.Interfaces.IStartup) { throw new InvalidOperationException($"插件 {plugin.GetType().FullName} 不能同时实现 {nameof(IModule)}/{nameof(MAX.Core.Interfaces.IStartup)}。"); }
                if (string.IsNullOrWhiteSpace(plugin.Id) || !identifiers.Add(plugin.Id)) { throw new InvalidOperationException($"插件标识为空或重复：{plugin.Id}"); }
                try
                {
                    // The plugin's context is rooted at the folder containing its assembly file.
                    var directory = Path.GetDirectoryName(plugin.GetType().Assembly.Location);
                    var context = new PluginContext(plugin.Id, directory, host.Environment);
                    runtime.Entries.Add((plugin, context));
                    // Resolving PluginRuntime inside the factory makes the container create the
                    // runtime whenever any plugin context is first requested.
                    host.Services.AddKeyedSingleton(plugin.Id, (provider, _) => { _ = provider.GetRequiredService<PluginRuntime>(); return context; });
                    var typedContext = typeof(PluginContext<>).MakeGenericType(plugin.GetType());
                    // Builds PluginContext<TPlugin> over the plugin's concrete type, wrapping the
                    // keyed context, so services can inject a context typed to a specific plugin.
                    host.Services.AddSingleton(typedContext, provider => Activator.CreateInstance(typedContext, provider.GetRequiredKeyedService<PluginContext>(plugin.Id))!);
                    // ConfigureServices runs after both context registrations exist, so the
                    // plugin's own services may depend on them.
                    RunDebugStep("Plugin", $"注册 {plugin.Id} ({plugin.GetType().FullName})，Priority={plugin.Priority}", () => plugin.ConfigureServices(host.Services, context));
                }
                catch (Exception ex) { throw new InvalidOperationException($"插件 {plugin.Id} ({plugin.GetType().Assembly.Location}) 注册失败：{ex.Message}", ex); }
            }
            // Registered only after every plugin succeeded, even when none were found, so UseStore
            // can always resolve it after a successful AddStore.
            host.Services.AddSingleton(_ => runtime);
        }
        catch { runtime.Dispose(); throw; }
    }

    /// <summary>
    /// A type with no namespace also counts as a system interface and is never registered.
    /// </summary>
    private static bool IsSystemInterface(Type type) => type.Namespace is null || type.Namespace.StartsWith("System", StringComparison.Ordinal) || type.Namespace.StartsWith("Microsoft", StringComparison.Ordinal);

    private sealed class PluginRuntime : IDisposable
    {
        /// <summary>
        /// Entries keep registration order, highest Priority first, which UseStore reuses for
        /// pipeline setup.
        /// </summary>
        public List<(IPlugin Plugin, PluginContext Context)> Entries { get; } = [];
        public void Dispose() { foreach (var entry in Entries) { entry.Context.Dispose(); } }
    }

    /// <summary>
    /// Runs the action synchronously; the bare throw rethrows any exception with its original stack
    /// trace.
    /// </summary>
    private static void RunDebugStep(string category, string description, Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// Pipeline order: status-code middleware, then plugins by priority, then startup callbacks,
    /// then module middleware.
    /// </summary>
    public static IApplicationBuilder UseStore(this IApplicationBuilder app)
    {
        RunDebugStep("Middleware", "注册统一状态码中间件", () => app.UseMiddleware<UnifyStatusCodeMiddleware>());
        foreach (var (plugin, context) in app.ApplicationServices.GetRequiredService<PluginRuntime>().Entries) { try { RunDebugStep("Plugin", $"装配管道 {plugin.Id}", () => plugin.Configure(app, context)); } catch (Exception ex) { throw new InvalidOperationException($"插件 {plugin.Id} 管道装配失败：{ex.Message}", ex); } }
        // The cast expects the application builder to also be an IHost, as WebApplication is.
        foreach (var startup in Startups) { RunDebugStep("Startup", $"执行启动回调 {startup.GetType().FullName}", () => startup.Start((app as IHost)!.Services)); }
        foreach (var module in Modules) { RunDebugStep("Module", $"装配管道 {module.GetType().FullName}", () => module.UseModule(app)); }
        return app;
    }
}
/// <summary>
/// Forwards IServiceRegistrar calls to the matching IServiceCollection extension methods; each adds
/// a descriptor rather than replacing an existing one.
/// </summary>
internal sealed class ServiceRegistrarProxy(IServiceCollection services) : IServiceRegistrar
{
    private readonly IServiceCollection _services = services;

    public void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService => _services.AddSingleton<TService, TImplementation>();

    public void RegisterSingleton<TService>(TService instance) where TService : class => _services.AddSingleton(instance);
    public void RegisterSingleton<TService>(Func<IServiceProvider, TService> factory) where TService : class => _services.AddSingleton(factory);
    public void RegisterSingleton<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService => _services.AddKeyedSingleton<TService, TImplementation>(serviceKey);
    public void RegisterSingleton<TService>(object serviceKey, TService instance) where TService : class => _services.AddKeyedSingleton(serviceKey, instance);
    public void RegisterSingleton<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class => _services.AddKeyedSingleton(serviceKey, factory);

    public void RegisterScoped<TService, TImplementation>() where TService : class where TImplementation : class, TService => _services.AddScoped<TService, TImplementation>();
    public void RegisterScoped<TService>(Func<IServiceProvider, TService> factory) where TService : class => _services.AddScoped(factory);
    public void RegisterScoped<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService => _services.AddKeyedScoped<TService, TImplementation>(serviceKey);
    public void RegisterScoped<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class => _services.AddKeyedScoped(serviceKey, factory);

    public void RegisterTransient<TService, TImplementation>() where TService : class where TImplementation : class, TService => _services.AddTransient<TService, TImplementation>();
    public void RegisterTransient<TService>(Func<IServiceProvider, TService> factory) where TService : class => _services.AddTransient(factory);
    public void RegisterTransient<TService, TImplementation>(object serviceKey) where TService : class where TImplementation : class, TService => _services.AddKeyedTransient<TService, TImplementation>(serviceKey);
    public void RegisterTransient<TService>(object serviceKey, Func<IServiceProvider, object, TService> factory) where TService : class => _services.AddKeyedTransient(serviceKey, factory);
}
