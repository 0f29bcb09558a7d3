/*
 * Caches an image recognition result as a JSON string array under a 32-character key. The expiry
 * is a number of hours counted from UpdatedAt. RecordExpiration picks the hours and stamps the
 * time, and ReadFreshResult returns the array only while those hours have not passed.
 */
using FreeSql.DataAnnotations;
using System.Text.Json;

namespace Store.Modules.CloudProduct.Entities;

/// <summary>图片识别缓存实体</summary>
[Table(Name = "image_analysis_cache")]
public sealed class ImageAnalysisCache
{
    /// <summary>缓存键（32个字符）</summary>
    [Column(IsPrimary = true, StringLength = 32)]
    public string CacheKey { get; set; } = "";

    /// <summary>识别结果（JSON 序列化）</summary>
    [Column(DbType = "longtext")]
    public string RecognitionResult { get; set; } = "";

    /// <summary>最后更新时间（UTC）</summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>过期时间（小时）</summary>
    public int ExpiresAt { get; set; }

    /// <summary>
    /// 根据识别结果是否为空来计算缓存有效期：
    /// - 空结果：从 24 小时开始指数增长（×2），最大 384 小时
    /// - 非空结果：720 小时（30 天）
    /// </summary>
    public void RecordExpiration(bool isEmpty, DateTime utcNow)
    {
        int expiresAt;
        if (isEmpty)
        {
            // For an empty result each call doubles the last window: 24, 48, 96, 192, then 384,
            // which then stays at 384. Any other prior value, including 720 or a new entry's 0,
            // restarts at 24.
            expiresAt = ExpiresAt switch
            {
                24 => 48,
                48 => 96,
                96 => 192,
                192 or 384 => 384,
                _ => 24,
            };
        }
        else
        {
            expiresAt = 720;
        }

        ExpiresAt = expiresAt;
        UpdatedAt = utcNow;
    }

    /// <summary>解析缓存结果，如果缓存过期或格式不正确则返回 null</summary>
    public string[]? ReadFreshResult(DateTime utcNow)
    {
        // With UpdatedAt at 10:00 and ExpiresAt 48, any time from 10:00 two days later returns
        // null. Text that does not start with '[' also returns null instead of being deserialized.
        if (utcNow >= UpdatedAt.AddHours(ExpiresAt) || !RecognitionResult.TrimStart().StartsWith('[')) return null;
        return JsonSerializer.Deserialize<string[]>(RecognitionResult);
    }
}
