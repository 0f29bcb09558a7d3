/*
 * Sets up Serilog as the host's logging provider. It can merge a dedicated JSON file into the host
 * configuration and builds the global Log.Logger from the Serilog settings plus a fixed console
 * sink. It then hands that logger to dependency injection, which disposes it.
 * ResolveConfigurationPath picks the file, looking first in the content root and then in the
 * application base directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace MAX.Framework.DependencyInjection;

public static class LoggerExtensions
{
    private const string ConfigurationFileName = "appsettings.Serilog.json";

    // 配置 Debug Console 输出格式为：时间 级别 消息内容
    // 优先加载专属的 Serilog 配置文件，找不到时使用主配置中的 Serilog 节点。
    public static IHostApplicationBuilder AddLogger(this IHostApplicationBuilder host)
    {
        var configurationManager = host.Configuration;
        if (host.Environment.IsDevelopment())
        {
            Serilog.Debugging.SelfLog.Enable(Console.Error.WriteLine);
        }

        var serilogConfigurationPath = ResolveConfigurationPath(host);
        if (serilogConfigurationPath is null)
        {
            Console.Error.WriteLine("[Serilog] 未找到 appsettings.Serilog.json，将使用主配置中的 Serilog 节点。");
        }
        else
        {
            // Once found, the file is required and reloaded on change, and as the last source
            // added its keys override the same keys from earlier sources.
            configurationManager.AddJsonFile(serilogConfigurationPath, optional: false, reloadOnChange: true);
        }

        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(configurationManager)
            .Enrich.FromLogContext()
            .WriteTo.Console(
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
            )
            .CreateLogger();

        // 注册到 .NET 依赖注入中
        host.Services.AddSerilog(Log.Logger, dispose: true);
        return host;
    }

    private static string? ResolveConfigurationPath(IHostApplicationBuilder host)
    {
        if (Path.IsPathRooted(ConfigurationFileName))
        {
            return File.Exists(ConfigurationFileName) ? ConfigurationFileName : null;
        }

        // Returns the first candidate that exists, or null when neither does, which makes
        // AddLogger fall back to the main configuration.
        return new[]
        {
            Path.Combine(host.Environment.ContentRootPath, ConfigurationFileName),
            Path.Combine(AppContext.BaseDirectory, ConfigurationFileName)
        }.FirstOrDefault(File.Exists);
    }
}
