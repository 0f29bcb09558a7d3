/*
 * Collects the assemblies whose simple names start with a prefix from AvailablePrefix, ignoring
 * case. Loaded non-dynamic assemblies come first. After them, each matching .dll directly under
 * the base directory is loaded into the default context, unless the list already holds an assembly
 * with that simple name.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace MAX.Core.Reflections;

/// <summary>
/// 查找宿主目录中名称符合前缀的程序集。
/// </summary>
public abstract class AppTypeFinder
{
    /// <summary>
    /// 参与扫描的程序集名称前缀。
    /// </summary>
    protected abstract List<string> AvailablePrefix();

    /// <summary>
    /// 文件名或程序集名是否以任一前缀开头（不区分大小写）。
    /// </summary>
    protected bool Match(string fileName) =>
        AvailablePrefix().Any(prefix => fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 宿主目录（不含子目录）中符合前缀的程序集，已加载的直接复用。
    /// </summary>
    public virtual List<Assembly> GetAssemblies()
    {
        var assemblies = AssemblyLoadContext.Default.Assemblies
            .Where(a => !a.IsDynamic && Match(a.GetName().Name ?? ""))
            .ToList();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            if (!Match(Path.GetFileName(file))) continue;
            var name = AssemblyName.GetAssemblyName(file);
            // Duplicates are detected by simple name only, so a file whose version differs from a
            // loaded copy is skipped.
            if (assemblies.Any(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase))) continue;
            assemblies.Add(AssemblyLoadContext.Default.LoadFromAssemblyName(name));
        }
        return assemblies;
    }
}
