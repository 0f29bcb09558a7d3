/*
 * Wraps an existing plugin context under a type parameter bound to a plugin type. Every member
 * forwards to the wrapped instance, with no added state or disposal.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace MAX.Plugins;

public sealed class PluginContext<TPlugin>(PluginContext context) where TPlugin : IPlugin
{
    private readonly PluginContext inner = context;
    public string Id => inner.Id;
    public string DirectoryPath => inner.DirectoryPath;
    public IHostEnvironment Environment => inner.Environment;
    public IConfigurationRoot Configuration => inner.Configuration;
    public string RequireConfiguration(string key) => inner.RequireConfiguration(key);
}
