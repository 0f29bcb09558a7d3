/*
 * Validates an image inspection request, answers from a cached result keyed by the caller's md5
 * when one is fresh, and otherwise calls the model and stores the result. Validation runs first:
 * key format, Base64 length, decoded size, then the magic bytes that pick the media type. On a
 * cache miss, the injected semaphore is held while the remaining quota is checked, the integration
 * is called, duplicates are removed and the cache row is inserted or updated. Quota use is
 * recorded after the gate is released, on both cache hits and fresh analyses.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using MAX.Core.DependencyInjection;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using MAX.Framework.Security;
using MAX.Framework.Validation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Store.Modules.CloudProduct.Contracts;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;

namespace Store.Modules.CloudProduct.Services;

/// <summary>负责商品图片的文字与品牌识别。</summary>
public sealed class ProductInspectionService(IInspectionIntegration integration,
    ICurrentUser user,
    ImageAnalysisQuotaService imageAnalysisQuotaService,
    [FromKeyedServices("CloudProductConnection")] IFreeSql database,
    [FromKeyedServices("ProductInspectionAnalysisGate")] SemaphoreSlim gate,
    ILogger<ProductInspectionService> logger) : IScopedDependency
{
    private static readonly JsonSerializerOptions CacheJsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
    public const int MaxBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Base64 emits 4 characters per 3 bytes, rounded up: (10485760 + 2) / 3 = 3495254, times 4 =
    /// 13981016 characters. Checking this bound lets oversized input be rejected before decoding.
    /// </summary>
    public const int MaxBase64Length = 4 * ((MaxBytes + 2) / 3);

    /// <summary>执行识别时串行化，避免同一图片的并发分析与缓存覆盖。</summary>
    public async Task<string[]> InspectAsync(InspectImageRequest request, CancellationToken cancellationToken)
    {
        RequestValidator.Validate(request);
        // The key is only checked for format; it is never compared against a hash of the image
        // bytes.
        if (request.Md5.Length != 32 || !request.Md5.All(char.IsAsciiHexDigit))
            throw new ValidationException("md5 必须是 32 位十六进制缓存键。");
        // Lowercasing makes upper- and lower-case spellings of the same hash share one cache row.
        var md5 = request.Md5.ToLowerInvariant();
        if (request.Image.Length > MaxBase64Length)
            throw new ValidationException("图片超过 10 MiB 或 Base64 文本过长。");

        byte[] image;
        try { image = Convert.FromBase64String(request.Image); }
        catch (FormatException) { throw new ValidationException("image 必须是有效的 Base64 字符串。"); }
        // Twelve bytes is the longest signature tested below (RIFF, four size bytes, WEBP), so
        // shorter input cannot match any pattern.
        if (image.Length is < 12 or > MaxBytes) throw new ValidationException("图片为空、格式无效或超过 10 MiB。");
        var mediaType = image switch
        {
            [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
            [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] => "image/png",
            [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => "image/webp",
            _ => throw new ValidationException("请上传 JPEG、PNG 或 WebP 图片。")
        };

        var cached = await database.Select<ImageAnalysisCache>()
            .Where(x => x.CacheKey == md5)
            .FirstAsync();
        // A null here means either no row exists or ReadFreshResult returned nothing for the
        // current UTC time; both cases lead to a new analysis.
        var result = cached?.ReadFreshResult(DateTime.UtcNow);
        if (result is null)
        {
            // Held through the quota check, the model call and the cache write; the finally block
            // releases the semaphore on every exit path, including exceptions.
            await gate.WaitAsync(cancellationToken);
            try
            {
                // The catch also catches the AppException thrown just below, so both an empty
                // quota and a failing quota lookup are logged and surface as the same business
                // error.
                try
                {
                    int availableQuota = await imageAnalysisQuotaService.GetUserImageAnalysisQuota(new UseImageAnalysisQuotaRequest()
                    {
                        UserName = request.UserName
                    });
                    if (availableQuota <= 0)
                    {
                        throw new AppException("AI检测可用数量为0", ResultCode.BusinessError);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "调用图片识别扣费程序失败");
                    throw new AppException("AI检测可用数量为0", ResultCode.BusinessError);
                }

                using var stream = new MemoryStream(image, writable: false);
                var recognized = await integration.AnalyzeAsync(stream, mediaType, cancellationToken);
                // Ordinal Distinct drops exact repeats and keeps the first occurrence of each, so
                // the model's reading order is preserved.
                result = recognized.Distinct(StringComparer.Ordinal).ToArray();
                var entry = cached ?? new ImageAnalysisCache { CacheKey = md5 };
                // Captured before the entry is changed, so the later update applies only if no
                // other writer has touched the row since it was read.
                var previousUpdate = entry.UpdatedAt;
                entry.RecognitionResult = JsonSerializer.Serialize(result, CacheJsonOptions);
                entry.RecordExpiration(result.Length == 0, DateTime.UtcNow);
                if (cached is null)
                {
                    // If another request inserted the same key first, the existing row is kept and
                    // this result is returned without being stored.
                    await database.InsertOrUpdate<ImageAnalysisCache>().SetSource(entry).IfExistsDoNothing()
                        .ExecuteAffrowsAsync();
                }
                else
                {
                    // If UpdatedAt has changed since the read, no rows are updated and the result
                    // is still returned.
                    await database.Update<ImageAnalysisCache>().SetSource(entry).Where(x => x.UpdatedAt == previousUpdate)
                        .ExecuteAffrowsAsync();
                }
            }
            finally { gate.Release(); }
        }

        try
        {
            // Runs after cache hits as well as fresh analyses; if it fails, the caller gets the
            // business error even though a new result may already be cached.
            await imageAnalysisQuotaService.UseImageAnalysisQuotaAsync(new UseImageAnalysisQuotaRequest()
            {
                UserName = request.UserName
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "调用图片识别扣费程序失败");
            throw new AppException("AI检测可用数量为0", ResultCode.BusinessError);
        }

        return result;
    }
}
