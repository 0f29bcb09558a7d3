using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.ImportConverters;

/// <summary>
/// 商品转换器接口
/// </summary>
public interface IGoodsConverter
{
    /// <summary>
    /// 原始数据字符串
    /// </summary>
    string RawData { get; }

    /// <summary>
    /// 转换器名称
    /// </summary>
    string ConverterName { get; }

    /// <summary>
    /// 平台类型
    /// </summary>
    PlatformType Platform { get; }

    /// <summary>
    /// 读取内容
    /// </summary>
    void ReadContent(string content);

    /// <summary>
    /// 是否匹配该格式
    /// </summary>
    bool IsMatch();

    /// <summary>
    /// 转换为商品实体
    /// </summary>
    GoodsEntity Convert();
}
