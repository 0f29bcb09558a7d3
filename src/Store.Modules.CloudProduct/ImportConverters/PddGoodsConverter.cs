/*
 * Converts PDD goods JSON into a GoodsEntity. The input may hold the goods fields inside a goods
 * object or at the top level. Each field is read through a helper that returns a default instead
 * of throwing on a missing or odd value. The price range comes from a price object, or else from
 * the sku array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.ImportConverters;

/// <summary>
/// 拼多多商品转换器
/// </summary>
internal class PddGoodsConverter : GoodsConverter {
    public override string ConverterName => nameof(PddGoodsConverter);

    public override PlatformType Platform => PlatformType.PDD;

    /// <summary>
    /// Matches when goods.goods_id exists, or when a top-level goods_id comes with goods_name or
    /// title. A parse error or a root that is not an object gives false.
    /// </summary>
    protected override bool IsMatchCore() {
        try {
            var root = JsonNode.Parse(RawData) as JsonObject;
            if (root == null) return false;

            // 拼多多常见的数据结构特征：
            // 1. 包含 "goods" 对象，且有 "goods_id"
            // 2. 或者直接在顶层包含 "goods_id" 和名称/标题
            var goodsNode = root["goods"] as JsonObject;
            if (goodsNode != null && goodsNode["goods_id"] != null)
                return true;

            // A top-level title lets the input match, but ConvertCore reads only goods_name or
            // short_name for Title, so such input gets an empty title.
            if (root["goods_id"] != null && (root["goods_name"] != null || root["title"] != null))
                return true;

            return false;
        } catch {
            return false;
        }
    }

    protected override GoodsEntity ConvertCore() {
        var root = JsonNode.Parse(RawData) as JsonObject;
        if (root == null) throw new Exception("无法解析 PDD 商品数据");

        // Uses the root when there is no goods object, which fits the flat shape IsMatchCore
        // accepts; price and sku are always read from the root.
        var goodsNode = root["goods"] as JsonObject ?? root;
        var priceNode = root["price"] as JsonObject;

        // Platform 1 is the PDD code listed for GoodsSearchRequest.Platform. Each ?? chain takes
        // the first key that is present: with no goods_name but a short_name, short_name becomes
        // the title.
        var entity = new GoodsEntity {
            Platform = 1,
            GoodsId = GetLong(goodsNode, "goods_id"),
            Title = GetString(goodsNode, "goods_name") ?? GetString(goodsNode, "short_name") ?? string.Empty,
            Description = GetString(goodsNode, "share_desc") ?? GetString(goodsNode, "short_name"),
            ThumbUrl = GetString(goodsNode, "hd_url") ?? GetString(goodsNode, "thumb_url") ?? GetString(goodsNode, "hd_thumb_url") ?? GetString(goodsNode, "image_url"),
            CatId1 = GetIntOrNull(goodsNode, "cat_id_1"),
            CatId2 = GetIntOrNull(goodsNode, "cat_id_2"),
            CatId3 = GetIntOrNull(goodsNode, "cat_id_3"),
            CatId4 = GetIntOrNull(goodsNode, "cat_id_4"),
            SoldQuantity = GetInt(goodsNode, "sold_quantity"),
            Status = 0, // 0 表示上架/正常
        };

        // Both values may come back null, and the entity is still returned.
        var (minPrice, maxPrice) = GetPriceRange(priceNode, root);
        entity.MinPrice = minPrice;
        entity.MaxPrice = maxPrice;

        return entity;
    }

    #region Helpers

    /// <summary>
    /// Returns a string value as it is; any other node, such as a number or object, comes back as
    /// its JSON text, so 123 becomes "123".
    /// </summary>
    private static string? GetString(JsonObject? obj, string key) {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
            return null;

        if (node is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var s))
            return s;

        return node.ToJsonString();
    }

    /// <summary>
    /// Tries long first, then decimal truncated toward zero (12.9 gives 12), then parses the text,
    /// so the string "123" gives 123. Anything else gives 0, which Convert rejects for goods_id.
    /// </summary>
    private static long GetLong(JsonObject? obj, string key) {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
            return 0L;

        if (node is JsonValue jsonValue) {
            if (jsonValue.TryGetValue<long>(out var l)) return l;
            // A decimal beyond the long range throws OverflowException here instead of returning
            // 0.
            if (jsonValue.TryGetValue<decimal>(out var d)) return (long)d;
            if (long.TryParse(jsonValue.ToString(), out var parsedLong)) return parsedLong;
        }

        return 0L;
    }

    /// <summary>
    /// Follows the same order as GetLong but with int and then long. In the default unchecked
    /// context, a long beyond the int range wraps when cast.
    /// </summary>
    private static int GetInt(JsonObject? obj, string key) {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
            return 0;

        if (node is JsonValue jsonValue) {
            if (jsonValue.TryGetValue<int>(out var i)) return i;
            if (jsonValue.TryGetValue<long>(out var l)) return (int)l;
            if (int.TryParse(jsonValue.ToString(), out var parsedInt)) return parsedInt;
        }

        return 0;
    }

    /// <summary>
    /// Treats zero and negative values as missing, so cat_id_3 set to 0 becomes null.
    /// </summary>
    private static int? GetIntOrNull(JsonObject? obj, string key) {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
            return null;

        if (node is JsonValue jsonValue) {
            if (jsonValue.TryGetValue<int>(out var i)) return i <= 0 ? null : i;
            if (jsonValue.TryGetValue<long>(out var l)) return l <= 0L ? null : (int)l;
            if (int.TryParse(jsonValue.ToString(), out var parsedInt)) return parsedInt <= 0 ? null : parsedInt;
        }

        return null;
    }

    /// <summary>
    /// Has no decimal step, unlike GetLong, so a fractional price such as 12.5 gives null.
    /// </summary>
    private static long? GetLongOrNull(JsonObject? obj, string key) {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
            return null;

        if (node is JsonValue jsonValue) {
            if (jsonValue.TryGetValue<long>(out var l)) return l;
            if (long.TryParse(jsonValue.ToString(), out var parsedLong)) return parsedLong;
        }

        return null;
    }

    /// <summary>
    /// 获取价格范围。尝试从price对象获取，如果没有则尝试遍历sku数组
    /// </summary>
    private static (long? min, long? max) GetPriceRange(JsonObject? priceNode, JsonObject root) {
        // Both bounds start as null and stay null unless some source supplies a price.
        long? min = null;
        long? max = null;

        // 1. 优先从 price 对象获取
        if (priceNode != null) {
            // If either min_group_price or max_group_price is present, that pair is returned even
            // when the other one is null.
            min = GetLongOrNull(priceNode, "min_group_price");
            max = GetLongOrNull(priceNode, "max_group_price");

            // 如果拿到了有效的价格，直接返回
            if (min.HasValue || max.HasValue)
                return (min, max);
        }

        // 2. 如果 price 不存在或者没获取到有效价格，降级遍历 sku 数组
        var skuArray = root["sku"] as JsonArray;
        if (skuArray != null && skuArray.Count > 0) {
            // Items that are not objects are skipped, and each sku uses group_price, or
            // normal_price when group_price is missing.
            foreach (var skuItem in skuArray.OfType<JsonObject>()) {
                // 优先使用活动价(group_price)，如果没有则使用正常售价(normal_price)
                var currentPrice = GetLongOrNull(skuItem, "group_price") ?? GetLongOrNull(skuItem, "normal_price");

                if (!currentPrice.HasValue)
                    continue;

                // For sku prices 1500, 990 and 1200 this gives min 990 and max 1500.
                min = min.HasValue ? Math.Min(min.Value, currentPrice.Value) : currentPrice;
                max = max.HasValue ? Math.Max(max.Value, currentPrice.Value) : currentPrice;
            }

            // If no sku had a price, execution falls through to the null pair.
            if (min.HasValue || max.HasValue)
                return (min, max);
        }

        // 3. 如果全都没获取到，返回 null, null，让 ConvertCore 继续执行
        return (null, null);
    }

    #endregion
}
