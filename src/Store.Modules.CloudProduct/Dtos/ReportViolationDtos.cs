/*
 * Pairs an input that reports goods violations, whose reasons are comma-separated IDs, with a
 * per-goods result that says whether the goods was removed from the OpenSearch index.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class ReportGoodsViolationItem {
    public long GoodsId { get; set; }
    /// <summary>
    /// 违规原因多选字符串，用逗号分隔，如 "1,2,3"
    /// </summary>
    public string Reasons { get; set; } = string.Empty;
}

public class ReportGoodsViolationsResult {
    public long GoodsId { get; set; }

    /// <summary>
    /// 是否已从 OpenSearch 索引中下架（true=已删除）
    /// </summary>
    public bool IsOffShelf { get; set; }
}
