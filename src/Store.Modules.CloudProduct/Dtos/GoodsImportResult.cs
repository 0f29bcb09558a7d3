/*
 * Counts successful and failed goods imports and collects error messages.
 */
using Store.Modules.CloudProduct.Entities;
using System.Collections.Generic;

namespace Store.Modules.CloudProduct.Dtos;
public class GoodsImportResult {
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Computed on every read rather than stored, so 8 successes and 2 failures give 10.
    /// </summary>
    public int Total => SuccessCount + FailedCount;
    public List<string> Errors { get; set; } = new();
}
