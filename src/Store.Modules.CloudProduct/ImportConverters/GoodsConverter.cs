/*
 * Base class for platform goods converters. A caller passes raw text to ReadContent, then calls
 * IsMatch, then Convert. Convert throws unless IsMatch has run, checks that the text parses as
 * JSON, runs the subclass conversion, and rejects a null entity or a GoodsId of 0.
 */
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Store.Modules.CloudProduct.ImportConverters;

public abstract class GoodsConverter : IGoodsConverter {
    /// <summary>
    /// Set to true by IsMatch whatever the match result is, and nothing in this class clears it.
    /// </summary>
    private bool _isMatch = false;
    public String RawData { get; private set; } = null!;
    public abstract string ConverterName { get; }
    public abstract PlatformType Platform { get; }

    protected abstract bool IsMatchCore();

    protected abstract GoodsEntity ConvertCore();

    /// <summary>
    /// Explicit interface entry that forwards to the protected virtual ReadContent so subclasses
    /// can override it.
    /// </summary>
    void IGoodsConverter.ReadContent(string content) {
        ReadContent(content);
    }

    protected virtual void ReadContent(string content) {
        RawData = content;
    }

    public virtual bool IsMatch() {
        _isMatch = true;
        return IsMatchCore();
    }

    public virtual GoodsEntity Convert() {
        if (!_isMatch) throw new Exception("未校验数据");

        // 1. 确保是合法的 JSON 格式
        try {
            // The parsed result is thrown away; only whether parsing throws matters here.
            JsonNode.Parse(RawData);
        } catch {
            throw new Exception("数据解析失败，不是有效的JSON格式");
        }

        // 2. 执行核心转换
        var goodsEntity = ConvertCore();

        // 3. 基本校验
        if (goodsEntity == null)
            throw new Exception("转换失败");

        if (goodsEntity.GoodsId == 0)
            throw new Exception("商品ID不能为空");

        return goodsEntity;
    }
}
