/*
 * Carries a user, a product ID and a safety verdict. IsSafe is nullable so that [Required] rejects
 * a verdict that is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Dtos;

public sealed class SaveProductSafetyRequest
{
    [Required] public string UserName  { get; set; } = "";
    [Required] public string ProductId { get; set; } = "";
    [Required] public bool?  IsSafe    { get; set; }
}
