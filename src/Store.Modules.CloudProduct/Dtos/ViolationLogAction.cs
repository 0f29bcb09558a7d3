using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Dtos;

/// <summary>
/// 违规日志动作
/// </summary>
public enum ViolationLogAction
{
    /// <summary>
    /// 举报
    /// </summary>
    Report = 1,

    /// <summary>
    /// 自动报名排除
    /// </summary>
    AutoListingExcluded = 2,

    /// <summary>
    /// 自动下架
    /// </summary>
    AutoOffShelf = 3,
}
