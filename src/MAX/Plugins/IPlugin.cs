/*
 * Defines the plugin contract: an identifier, a priority, a hook for registering services and a
 * hook for configuring the application pipeline, each receiving the plugin's context.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MAX.Plugins;

/// <summary>
/// 插件宿主契约：先由装配器在构造容器前统一调用 <see cref="ConfigureServices"/>，
/// 再在管道构建时统一调用 <see cref="Configure"/>，保证核心与插件的两阶段生命周期。
/// </summary>
public interface IPlugin
{
    string Id { get; }
    int Priority { get; }
    void ConfigureServices(IServiceCollection services, PluginContext context);
    void Configure(IApplicationBuilder app, PluginContext context);
}
