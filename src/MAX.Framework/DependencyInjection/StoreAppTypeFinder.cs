/*
 * Adds plug-in assemblies to whatever base.GetAssemblies returns, so they can be scanned for
 * types. It finds each plug-in from its *.deps.json, keeps the entries whose DLL file names pass
 * Match, gives each one its own AssemblyDependencyResolver, and loads the entry DLL into the
 * default load context. Resolving and ResolvingUnmanagedDll handlers, attached once to the default
 * context, consult those resolvers for later dependency loads. Direct references are validated and
 * all types are forced to load, so a broken plug-in makes the scan throw an
 * InvalidOperationException naming it. The whole scan runs under one lock.
 */
using MAX.Core.Reflections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace MAX.Framework.DependencyInjection;

/// <summary>
/// 扩展 AppTypeFinder。
/// 用于从插件目录动态加载 Store 插件程序集，使框架可以扫描其中的类型。
///
/// 使用场景：
/// 1. 框架初始化阶段会扫描依赖注入接口。
/// 2. 插件程序集及其依赖通过各自的 deps.json 解析，并加载到默认上下文。
/// </summary>
internal sealed class StoreAppTypeFinder : AppTypeFinder
{
    public static StoreAppTypeFinder Current { get; } = new StoreAppTypeFinder();

    /// <summary>
    /// Keyed by full entry DLL path, case-insensitive; TryAdd keeps the first resolver when the
    /// same plug-in is scanned again. Concurrent, because the resolve events read it outside the
    /// scan lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, AssemblyDependencyResolver> resolvers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object gate = new();

    /// <summary>
    /// Set once the resolve handlers are attached, so repeated scans do not attach them again.
    /// </summary>
    private bool registered;

    /// <summary>
    /// 覆盖 AvailablePrefix，扫描范围为 Store 前缀的程序集。
    /// </summary>
    protected override List<string> AvailablePrefix()
    {
        return ["Store"];
    }

    public override List<Assembly> GetAssemblies()
    {
        return GetAssemblies(null);
    }

    /// <summary>
    /// 获取插件程序集。
    /// </summary>
    public List<Assembly> GetAssemblies(string? pluginPath)
    {
        lock (gate)
        {
            // A null or blank path means the Plugins folder under AppContext.BaseDirectory; a
            // relative path is resolved against that base, and an absolute path is used as given.
            var directory = Path.GetFullPath(
                string.IsNullOrWhiteSpace(pluginPath) ? "Plugins" : pluginPath,
                AppContext.BaseDirectory);

            // When there is no plug-in directory, only the base assemblies are returned and no
            // handlers are attached.
            if (!Directory.Exists(directory))
            {
                return base.GetAssemblies();
            }

            // 以插件 deps.json 推导入口 DLL 路径。
            var packages = Directory
                .GetFiles(
                    directory,
                    "*.deps.json",
                    SearchOption.AllDirectories)
                .Select(path => path[..^".deps.json".Length] + ".dll")
                .Where(file => Match(Path.GetFileName(file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // 每个入口 DLL 单独创建依赖解析器。
            foreach (var package in packages)
            {
                try
                {
                    // Example: Plugins/Store.A/Store.A.deps.json maps to
                    // Plugins/Store.A/Store.A.dll. A missing DLL aborts the whole scan instead of
                    // skipping that plug-in.
                    if (!File.Exists(package))
                    {
                        throw new FileNotFoundException("插件入口 DLL 不存在。", package);
                    }

                    resolvers.TryAdd(package, new AssemblyDependencyResolver(package));
                }
                catch (Exception error)
                {
                    throw new InvalidOperationException(
                        $"无法初始化插件 {package}。",
                        error);
                }
            }

            if (!registered)
            {
                AssemblyLoadContext.Default.Resolving += Resolve;
                AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveNative;
                registered = true;
            }

            var assemblies = new List<Assembly>();

            foreach (var package in packages)
            {
                try
                {
                    // Load reuses an assembly of the same name already in the default context, or
                    // loads this path; a same-name assembly with a different identity throws.
                    var assembly = Load(package);

                    // 先校验依赖并加载全部类型，失败时立即抛出。
                    ValidateDependencies(assembly);
                    // GetTypes forces every type to load now, so missing dependencies surface here
                    // as ReflectionTypeLoadException instead of during later scanning.
                    assembly.GetTypes();

                    // 收集已通过校验的程序集。
                    assemblies.Add(assembly);
                }
                catch (Exception error)
                {
                    // For type-load failures, the individual loader messages are joined with "; "
                    // into the wrapped message.
                    var details = error is ReflectionTypeLoadException reflectionError
                        ? string.Join("; ", reflectionError.LoaderExceptions.Select(error => error?.Message))
                        : error.Message;

                    throw new InvalidOperationException(
                        $"加载插件 {package} 失败：{details}",
                        error);
                }
            }

            // DistinctBy keeps the first assembly for each FullName, so a plug-in already in the
            // base set keeps the base instance.
            return base.GetAssemblies()
                .Concat(assemblies)
                .DistinctBy(a => a.FullName)
                .ToList();
        }
    }

    private static Assembly Load(string path)
    {
        // Reads only the assembly identity from the file's metadata.
        var name = AssemblyName.GetAssemblyName(path);

        // 优先复用默认上下文中同名的已加载程序集，否则从路径加载到默认上下文。
        var loaded = AssemblyLoadContext.Default
            .Assemblies
            .FirstOrDefault(a => string.Equals(
                a.GetName().Name,
                name.Name,
                StringComparison.OrdinalIgnoreCase));

        if (loaded is null)
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
        }

        // 名称相同但版本或公钥令牌不同，说明共享依赖不兼容，不能静默沿用主机版本。
        if (!string.Equals(
            loaded.FullName,
            name.FullName,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new FileLoadException(
                $"程序集版本冲突：请求 {name.FullName}，已加载 {loaded.FullName}。",
                path);
        }

        return loaded;
    }

    private void ValidateDependencies(Assembly assembly)
    {
        // 逐个加载当前程序集的直接依赖。
        foreach (var reference in assembly.GetReferencedAssemblies())
        {
            // The plug-in resolvers are asked before the name load; if default probing fails, that
            // load raises Resolving, which runs Resolve.
            var candidate = ResolvePath(reference);

            // 先按名称从默认上下文加载依赖。
            AssemblyLoadContext.Default.LoadFromAssemblyName(reference);

            // Loading the resolved path afterwards compares its identity with what the name load
            // produced, and a mismatch throws FileLoadException.
            if (candidate is not null)
            {
                Load(candidate);
            }
        }
    }

    private string? ResolvePath(AssemblyName name)
    {
        string? result = null;

        // Every resolver is asked. All plug-ins able to supply the name must agree on its full
        // identity, otherwise FileLoadException is thrown. The first path found is returned.
        foreach (var (package, resolver) in resolvers)
        {
            var path = resolver.ResolveAssemblyToPath(name);

            if (path is null)
            {
                continue;
            }

            var current = AssemblyName.GetAssemblyName(path);

            if (result is not null &&
                !string.Equals(
                    AssemblyName.GetAssemblyName(result).FullName,
                    current.FullName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new FileLoadException(
                    $"插件依赖冲突：{result} 与 {path}（插件 {package}）。");
            }

            result ??= path;
        }

        return result;
    }

    /// <summary>
    /// Resolving handler for the default context. It runs after default probing fails, and
    /// returning null lets that load fail as usual.
    /// </summary>
    private Assembly? Resolve(
        AssemblyLoadContext context,
        AssemblyName name)
    {
        var path = ResolvePath(name);

        if (path is not null)
        {
            return Load(path);
        }

        return null;
    }

    /// <summary>
    /// Resolvers whose entry DLL folder contains the requesting assembly are tried first, because
    /// OrderByDescending puts true before false; the first resolver that returns a path loads the
    /// library.
    /// </summary>
    private IntPtr ResolveNative(Assembly assembly, string name)
    {
        // 优先匹配触发程序集所属的入口包。
        var ordered = resolvers
            .OrderByDescending(pair =>
            {
                return assembly.Location.StartsWith(
                    $"{Path.GetDirectoryName(pair.Key)}{Path.DirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase);
            });

        foreach (var (_, resolver) in ordered)
        {
            var path = resolver.ResolveUnmanagedDllToPath(name);

            if (path is not null)
            {
                return NativeLibrary.Load(path);
            }
        }

        // IntPtr.Zero tells the runtime that this handler did not load the library.
        return IntPtr.Zero;
    }
}
