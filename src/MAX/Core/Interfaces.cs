using MAX.Core.DependencyInjection;

namespace MAX.Core.Interfaces;

/// <summary>
/// 排序优先级：数值越大越先执行。
/// </summary>
public interface IPriority
{
    int Priority { get; }
}

/// <summary>
/// 启动项：AddStore 中先 Initialize 再 Register，UseStore 中调用 Start。
/// </summary>
public interface IStartup : IPriority
{
    void Initialize();
    void Register(IServiceRegistrar registrar);
    void Start(IServiceProvider serviceProvider);
}
