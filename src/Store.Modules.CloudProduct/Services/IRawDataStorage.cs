using MAX.Core.DependencyInjection;

namespace Store.Modules.CloudProduct.Services;

/// <summary>
/// Data is keyed by goods id. Exists is synchronous, unlike the save and read calls.
/// </summary>
public interface IRawDataStorage : IScopedDependency
{
    /// <summary>
    /// 保存原始数据
    /// </summary>
    Task<string> SaveAsync(long goodsId, string rawData);

    /// <summary>
    /// 读取原始数据
    /// </summary>
    Task<string> ReadAsync(long goodsId);

    /// <summary>
    /// 文件是否存在
    /// </summary>
    bool Exists(long goodsId);
}
