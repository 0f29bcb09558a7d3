using System.ComponentModel.DataAnnotations;

namespace Store.Modules.CloudProduct.Dtos;

/// <summary>图片审核请求</summary>
public sealed class InspectImageRequest
{
    /// <summary>用户标识（用于配额过滤）</summary>
    [Required]
    public string UserName { get; set; } = "";

    /// <summary>图片 MD5（32位小写十六进制）</summary>
    [Required]
    public string Md5 { get; set; } = "";

    /// <summary>Base64 图片数据</summary>
    [Required]
    public string Image { get; set; } = "";
}
