using Store.Modules.CloudProduct.Entities;
using System.IO;

namespace Store.Modules.CloudProduct.ImportConverters;

/// <summary>
/// 商品转换器工厂类
/// 负责统一从不同来源读取数据，并自动匹配合适的转换器
/// </summary>
public class GoodsConverterFactory {
    // 可用的转换器列表
    static readonly List<IGoodsConverter> _converters = new List<IGoodsConverter>
    {
        new PddGoodsConverter()
    };

    /// <summary>
    /// 从文件路径读取内容并进行转换
    /// </summary>
    /// <param name="filePath">文件绝对路径</param>
    /// <returns>转换后的商品实体，若无匹配转换器则返回 null</returns>
    public static GoodsEntity Convert(string filePath) {
        // Blank paths are rejected before any file access, so File.Exists never sees them.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentNullException(nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("找不到导入文件", filePath);

        var content = File.ReadAllText(filePath);
        // The whole file is read into memory as one string, and the same validation as
        // ConvertContent applies.
        return ConvertContent(content);
    }

    /// <summary>
    /// 直接转换已读取的字符串内容
    /// </summary>
    /// <param name="content">待转换的原始字符串</param>
    /// <returns>转换后的商品实体，若无匹配转换器则返回 null</returns>
    public static GoodsEntity ConvertContent(string content) {
        // Whitespace-only content is rejected here, so no converter ever receives empty text.
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentNullException(nameof(content));

        // The converters are static and shared, and ReadContent overwrites their RawData, so calls
        // run one at a time and never convert each other's content.
        lock (_converters) {
            foreach (var converter in _converters) {
                // 注入文本内容
                converter.ReadContent(content);

                // The first converter that matches and yields a non-null entity wins. An exception
                // from Convert propagates and no later converter is tried.
                if (converter.IsMatch()) {
                    var entity = converter.Convert();
                    if (entity != null) return entity;
                }
            }
        }

        // Returns null only when no converter matched, so callers must check for null.
        return null;
    }
}
