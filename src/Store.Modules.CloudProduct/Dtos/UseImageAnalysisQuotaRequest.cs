/*
 * Names the user whose image analysis quota is used; a null or empty name fails validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Dtos;

public sealed class UseImageAnalysisQuotaRequest
{
    [Required(ErrorMessage = "用户名不能为空")]
    public string UserName { get; set; } = string.Empty;
}
