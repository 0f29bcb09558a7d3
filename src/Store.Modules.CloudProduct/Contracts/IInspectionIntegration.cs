namespace Store.Modules.CloudProduct.Contracts;

/// <summary>
/// 图片检测接口封装
/// </summary>
public interface IInspectionIntegration
{
    /// <summary>
    /// 封装接口
    /// </summary>
    Task<string[]> AnalyzeAsync(Stream image, string mediaType,CancellationToken cancellationToken);
}
