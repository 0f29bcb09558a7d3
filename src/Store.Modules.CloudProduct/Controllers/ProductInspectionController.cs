using Microsoft.AspNetCore.Mvc;
using MAX.Framework.Conventions;
using Store.Framework.Base;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Services;

namespace Store.Modules.CloudProduct.Controllers;

/// <summary>
/// 商品检测控制器。
/// </summary>
[Tags("商品检测")]
[DefaultHttpPost]
[Route("api/CloudGoods/[action]")]
public sealed class ProductInspectionController(ProductInspectionService service) : AppControllerBase
{
    /// <summary>
    /// 上传图片并识别图中文案或品牌 Logo。
    /// </summary>
    [RequestFormLimits(ValueLengthLimit = 13_981_016)]
    [EndpointSummary("识别上传图片中的文字和品牌 Logo")]
    public Task<string[]> InspectImage(InspectImageRequest request, CancellationToken cancellationToken)
        => service.InspectAsync(request, cancellationToken);
}
