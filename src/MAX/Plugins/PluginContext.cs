/*
 * Holds one plugin's id, absolute directory, host environment and its own configuration read from
 * that directory. RequireConfiguration reads keys from that configuration, and Dispose releases it
 * at most once.
 */
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace MAX.Plugins;

/// <summary>每个插件构造一次上下文。</summary>
public sealed class PluginContext : IDisposable
{
    /// <summary>
    /// Starts at 0 and becomes 1 on the first Dispose; the atomic swap lets only one caller dispose
    /// the configuration.
    /// </summary>
    private int disposed;
    public string Id { get; }
    public string DirectoryPath { get; }
    public IHostEnvironment Environment { get; }
    public IConfigurationRoot Configuration { get; }

    public PluginContext(string id, string directoryPath, IHostEnvironment environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(environment);
        Id = id;
        // Relative paths resolve against the process's current directory, so the stored path is
        // always absolute.
        DirectoryPath = Path.GetFullPath(directoryPath);
        Environment = environment;
        // Later sources override earlier ones. For example, with id "Auth", the variable
        // Plugins__Auth__Key overrides Key from either JSON file, because the prefix is stripped
        // and __ becomes the section separator.
        Configuration = new ConfigurationBuilder()
            .SetBasePath(DirectoryPath)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .AddJsonFile($"appsettings.{environment.EnvironmentName}.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables($"Plugins__{id}__")
            .Build();
    }

    public string RequireConfiguration(string key)
    {
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(Configuration[key]))
            throw new InvalidOperationException($"插件 {Id} 缺少配置 {key}，请检查 {Path.Combine(DirectoryPath, "appsettings.json")}。");
        return Configuration[key]!;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) (Configuration as IDisposable)?.Dispose();
    }
}
