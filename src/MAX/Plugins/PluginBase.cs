/*
 * Implements the plugin contract so that registration binds exactly one matching context, and
 * pipeline configuration runs only with that same context instance. ConfigureServices validates
 * its arguments, stores the context, then calls the subclass hook. Configure forwards to an
 * overridable no-op hook.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MAX.Plugins;

/// <summary>
/// 插件基类：子类只需实现 <see cref="RegisterServices"/>，
/// 基类负责上下文校验与重复注册检查。
/// </summary>
public abstract class PluginBase : IPlugin
{
    public abstract string Id { get; }
    protected abstract void RegisterServices(IServiceCollection services);
    public virtual int Priority => 0;
    protected PluginContext Context { get; private set; } = null!;

    public void ConfigureServices(IServiceCollection services, PluginContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);
        // The comparison is ordinal, so ids that differ only in case, such as "Auth" and "auth",
        // are rejected.
        if (!string.Equals(Id, context.Id, StringComparison.Ordinal))
            throw new ArgumentException("插件上下文标识不匹配。", nameof(context));
        // Context starts null, so a second call on the same instance throws here before the stored
        // context is replaced.
        if (Context is not null) throw new InvalidOperationException($"插件 {Id} 已注册。");
        Context = context;
        RegisterServices(services);
    }

    public void Configure(IApplicationBuilder app, PluginContext context)
    {
        // A reference check rejects both an unregistered plugin, whose Context is null, and a
        // distinct context object with the same id.
        if (!ReferenceEquals(Context, context))
            throw new InvalidOperationException($"插件 {Id} 尚未注册或上下文不匹配。");
        ConfigureApplication(app);
    }

    protected virtual void ConfigureApplication(IApplicationBuilder app) { }
    protected string RequireConfiguration(string key) => Context.RequireConfiguration(key);
}
