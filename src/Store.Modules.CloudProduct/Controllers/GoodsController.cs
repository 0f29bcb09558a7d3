/*
 * Exposes the goods HTTP endpoints and hands nearly all work to injected services. Violation
 * endpoints go to GoodsViolationService. Search requests are validated here before going to the
 * goods service or the OpenSearch service, and index maintenance calls go straight to the
 * OpenSearch service. Imports read JSON text from a local test file or from uploaded files, turn
 * each text into goods with GoodsConverterFactory, and send goods plus raw text to
 * ImportGoodsAsync. Raw-data lookups go through one private helper, which records each missing
 * goods ID in a shared text file, guarded by a static lock.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Store.Framework.Base;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.ImportConverters;
using Store.Modules.CloudProduct.Services;
using Store.Modules.CloudProduct;
using Store.Modules.CloudProduct.Enums;

namespace Store.Modules.CloudProduct.Controllers;

/// <summary>
/// 商品控制器，负责商品导入等接口。
/// </summary>
[Tags("云商品")]
[Route("CloudGoods/[action]")]
public class GoodsController : AppControllerBase
{
    private readonly IGoodsService _goodsService;//商品服务
    private readonly IOpenSearchService _searchService;//索引服务
    private readonly IRawDataStorage _rawDataStorage; //原始数据
    private readonly GoodsIndexJob _goodsIndexJob;
    private readonly GoodsViolationService _violations;
    /// <summary>
    /// The lock is static so that every controller instance in the process shares it, and
    /// concurrent requests take turns appending to NoGoods.txt.
    /// </summary>
    private static readonly object NoGoodsLock = new(); // 并发请求追加 NoGoods.txt 时互斥

    public GoodsController(
        IGoodsService goodsService,
        IOpenSearchService searchService,
        IRawDataStorage rawDataStorage,
        GoodsIndexJob goodsIndexJob,
        GoodsViolationService violations)
    {
        _violations = violations;
        _goodsService = goodsService;
        _searchService = searchService;
        _rawDataStorage = rawDataStorage;
        _goodsIndexJob = goodsIndexJob;
    }

    /// <summary>
    /// 获取违规原因字典。
    /// </summary>
    [HttpGet]
    [EndpointSummary("获取违规原因字典")]
    public Task<List<ViolationReasonDto>> GetViolationReasons() => _violations.GetReasonsAsync();

    /// <summary>
    /// 批量上报违规商品。
    /// </summary>
    [HttpPost]
    [EndpointSummary("批量上报违规商品")]
    public Task<List<ReportGoodsViolationsResult>> ReportViolations([FromBody] ReportGoodsViolationItem[] items)
        => _violations.ReportAsync(items);

    /// <summary>
    /// 批量上报违规日志，每次最多 1000 条。
    /// </summary>
    [HttpPost]
    [EndpointSummary("批量上报违规日志，每次最多 1000 条")]
    public async Task<ApiResult> RecordViolationLog([FromBody] RecordViolationLogRequest[] items)
    {
        await _violations.RecordLogsAsync(items);
        return ApiResult.Ok();
    }

    /// <summary>
    /// 按商铺批量查询违规日志，每页最多 200 条。
    /// </summary>
    [HttpPost]
    [EndpointSummary("按商铺批量查询违规日志，每页最多 200 条")]
    public Task<List<GoodsViolationLogEntity>> GetViolationLogs([FromBody] GetViolationLogsRequest request)
        => _violations.GetLogsAsync(request.ShopIds, request.GoodsId, request.BeforeId, request.Size);

    /// <summary>
    /// 解除商品违规并恢复索引。
    /// </summary>
    [HttpPost]
    [EndpointSummary("解除商品违规并恢复索引")]
    public Task<RemoveGoodsViolationsResult> RemoveViolations([FromBody] long[] ids)
        => _violations.RemoveAsync(ids);

    /// <summary>
    /// 批量查询商品违规状态。
    /// </summary>
    [HttpPost]
    [EndpointSummary("批量查询商品违规状态")]
    public Task<List<GoodsViolationStatus>> GetViolationStatus([FromBody] long[] ids)
        => _violations.GetStatusAsync(ids);

    /// <summary>
    /// 获取当前时间,测试服务器时间是否正确
    /// </summary>
    [HttpGet]
    [EndpointSummary("获取服务器当前日期")]
    public async Task<string> Time() => DateTime.Now.ToLongDateString();

    /// <summary>
    /// 手动执行待建立索引的商品
    /// </summary>
    [HttpGet]
    [EndpointSummary("处理待建立索引的商品")]
    public async Task Job()
    {
        // The job runs inside the request, so this GET completes only after all pending goods have
        // been processed, and any exception from the job reaches the caller.
        await _goodsIndexJob.ProcessPendingAsync();
    }

    /// <summary>
    /// 分页搜索商品。支持标题、分类、平台、价格和销量等条件组合。
    /// </summary>
    /// <param name="request">商品搜索请求</param>
    /// <returns>商品分页列表</returns>
    [HttpPost]
    [EndpointSummary("分页搜索商品")]
    public async Task<PageData<GoodsEntity>> SearchGoods(GoodsSearchRequest request)
    {
        // The checks run in a fixed order and the first failure throws a ValidationError, so a
        // request with several problems reports only the earliest one.
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }

        if (request.PageIndex < 1)
        {
            throw new AppException("页码必须大于0", ResultCode.ValidationError);
        }

        // Both bounds are inclusive: a PageSize of 1 or 2000 passes, while 0 or 2001 is rejected.
        if (request.PageSize < 1 || request.PageSize > 2000)
        {
            throw new AppException("每页数量必须在1-2000之间", ResultCode.ValidationError);
        }

        if (request.MinPrice.HasValue && request.MinPrice.Value < 0)
        {
            throw new AppException("最低价格不能小于0", ResultCode.ValidationError);
        }

        if (request.MaxPrice.HasValue && request.MaxPrice.Value < 0)
        {
            throw new AppException("最高价格不能小于0", ResultCode.ValidationError);
        }

        // The order of the bounds is checked only when both are given; for example, MinPrice 500
        // with MaxPrice 300 is rejected, while equal bounds are allowed.
        if (request.MinPrice.HasValue && request.MaxPrice.HasValue &&
            request.MinPrice.Value > request.MaxPrice.Value)
        {
            throw new AppException("最低价格不能大于最高价格", ResultCode.ValidationError);
        }

        if (request.MinSoldQuantity.HasValue && request.MinSoldQuantity.Value < 0)
        {
            throw new AppException("最低销量不能小于0", ResultCode.ValidationError);
        }

        if (request.MaxSoldQuantity.HasValue && request.MaxSoldQuantity.Value < 0)
        {
            throw new AppException("最高销量不能小于0", ResultCode.ValidationError);
        }

        if (request.MinSoldQuantity.HasValue && request.MaxSoldQuantity.HasValue &&
            request.MinSoldQuantity.Value > request.MaxSoldQuantity.Value)
        {
            throw new AppException("最低销量不能大于最高销量", ResultCode.ValidationError);
        }

        // Each level checks only its direct parent, but the chain makes the rule transitive:
        // CatId3 and CatId2 without CatId1 fail here, because CatId2 lacks its parent.
        if (request.CatId2.HasValue && !request.CatId1.HasValue)
        {
            throw new AppException("选择二级类目时必须先选择一级类目", ResultCode.ValidationError);
        }

        if (request.CatId3.HasValue && !request.CatId2.HasValue)
        {
            throw new AppException("选择三级类目时必须先选择二级类目", ResultCode.ValidationError);
        }

        if (request.CatId4.HasValue && !request.CatId3.HasValue)
        {
            throw new AppException("选择四级类目时必须先选择三级类目", ResultCode.ValidationError);
        }

        // Only negative platform values are rejected here; any other value goes on to the service.
        if (request.Platform.HasValue && request.Platform.Value < 0)
        {
            throw new AppException("平台类型无效", ResultCode.ValidationError);
        }

        // At least one filter is required, and paging fields do not count as filters. A Platform
        // of 0 counts, because only HasValue is tested.
        if (string.IsNullOrWhiteSpace(request.Title) &&
            !request.MinPrice.HasValue &&
            !request.MaxPrice.HasValue &&
            !request.CatId1.HasValue &&
            !request.CatId2.HasValue &&
            !request.CatId3.HasValue &&
            !request.CatId4.HasValue &&
            !request.MinSoldQuantity.HasValue &&
            !request.MaxSoldQuantity.HasValue &&
            !request.Platform.HasValue)
        {
            throw new AppException("请至少提供一个搜索条件", ResultCode.ValidationError);
        }

        // PageIndex and PageSize in the response are echoed from the request; only the items and
        // the total come from the service.
        var result = await _goodsService.SearchGoodsAsync(request);

        return new PageData<GoodsEntity>
        {
            List = result.Items,
            Total = result.Total,
            PageSize = request.PageSize,
            PageIndex = request.PageIndex
        };
    }
    /// <summary>
    /// 匹配所有商品,返回部分商品摘要.
    /// </summary>
    [HttpGet]
    [ActionName("SearchGoodsToIds")]
    [EndpointSummary("按关键词搜索商品摘要")]
    public async Task<PageData<GoodsSearchDocument>> SearchGoodsSummary(string keyword, int pageindex = 1, int pagesize = 20)
    {
        // Only the keyword is validated. pageindex and pagesize reach the search service unchecked
        // and are echoed back unchanged.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            throw new AppException("填写关键字", ResultCode.ValidationError);
        }

        var request = new GoodsSearchRequest
        {
            Title = keyword,
            PageIndex = pageindex,
            PageSize = pagesize
        };

        // This path queries the search index directly, sorted by relevance. It returns index
        // documents rather than the entities that SearchGoods returns.
        var result = await _searchService.SearchByTitleAsync(request, GoodsSearchSortBy.Relevance);

        return new PageData<GoodsSearchDocument>()
        {
            PageIndex = pageindex,
            PageSize = pagesize,
            List = result.Items,
            Total = result.Total
        };
    }

    /// <summary>
    /// 导入测试商品数据
    /// </summary>
    /// <returns>导入结果</returns>
    /// <remarks>
    /// 从 ImportConverters/data.txt 文件中读取测试数据，使用现有转换器解析后导入数据库。
    /// </remarks>
    [HttpGet]
    [EndpointSummary("导入测试商品数据")]
    public async Task<GoodsImportResult> ImportTestData()
    {
        // When neither candidate file exists, GetDataFilePath still returns the path under the
        // base directory, so the NotFound message names that location.
        var filePath = GetDataFilePath();

        if (!System.IO.File.Exists(filePath))
        {
            throw new AppException($"找不到测试数据文件: {filePath}", ResultCode.NotFound);
        }

        var content = await System.IO.File.ReadAllTextAsync(filePath);
        // A null result means no converter recognised the content. The unparsed text is kept as
        // RawData next to the converted goods.
        var goods = GoodsConverterFactory.ConvertContent(content);

        if (goods == null)
        {
            throw new AppException("未找到匹配的转换器，无法解析测试数据", ResultCode.BusinessError);
        }

        var item = new GoodsImportItem { Goods = goods, RawData = content };
        // The test file always yields a single import item.
        return await _goodsService.ImportGoodsAsync(new[] { item });
    }

    /// <summary>
    /// 批量导入商品JSON文件
    /// </summary>
    /// <param name="files">文件列表</param>
    /// <returns>导入结果</returns>
    [HttpPost]
    [EndpointSummary("批量导入商品 JSON 文件")]
    public async Task<GoodsImportResult> ImportFiles([FromForm] List<IFormFile> files)
    {
        // A null or empty list is rejected before any file is read.
        if (files == null || files.Count == 0)
        {
            throw new AppException("请选择要导入的 JSON 文件", ResultCode.ValidationError);
        }

        var items = new List<GoodsImportItem>();
        var parseErrors = new List<string>();

        foreach (var file in files)
        {
            // Null or zero-length uploads are skipped silently. They do not add to FailedCount or
            // Errors.
            if (file == null || file.Length == 0)
            {
                continue;
            }

            // Each file is parsed in its own try block, so a read or conversion failure is
            // recorded under that file name and the remaining files still go through.
            try
            {
                // The using declaration disposes the reader, and with it the upload stream, at the
                // end of each loop iteration.
                using var reader = new StreamReader(file.OpenReadStream());
                var content = await reader.ReadToEndAsync();
                var goods = GoodsConverterFactory.ConvertContent(content);

                if (goods == null)
                {
                    parseErrors.Add($"{file.FileName}: 未找到匹配的转换器");
                    continue;
                }

                items.Add(new GoodsImportItem { Goods = goods, RawData = content });
            }
            catch (Exception ex)
            {
                parseErrors.Add($"{file.FileName}: {ex.Message}");
            }
        }

        // Only successfully converted files reach the service. Failures from parsing and from
        // importing are merged into the result afterwards.
        var result = await _goodsService.ImportGoodsAsync(items);
        // Parse failures add to the service's failed count, and their messages go in front of the
        // service's errors. For example, with three uploads, one unmatched, and no import
        // failures, FailedCount is 1 and Errors begins with that file's message.
        result.FailedCount += parseErrors.Count;
        result.Errors.InsertRange(0, parseErrors);
        return result;
    }

    /// <summary>
    /// 查询 OpenSearch 服务状态
    /// </summary>
    [HttpGet]
    [EndpointSummary("查询 OpenSearch 服务状态")]
    public async Task<OpenSearchStatusDto> GetOpenSearchStatus()
    {
        return await _searchService.GetStatusAsync();
    }

    /// <summary>
    /// 检查商品搜索索引是否存在
    /// </summary>
    [HttpGet]
    [EndpointSummary("检查商品搜索索引是否存在")]
    public async Task<bool> IndexExists()
    {
        return await _searchService.IndexExistsAsync();
    }

    /// <summary>
    /// 检查商品搜索索引映射是否正常
    /// </summary>
    [HttpGet]
    [EndpointSummary("检查商品索引映射是否正常")]
    public async Task<bool> IndexMappingHealthy()
    {
        return await _searchService.IsIndexMappingHealthyAsync();
    }

    /// <summary>
    /// 创建商品搜索索引
    /// </summary>
    [HttpPost]
    [EndpointSummary("创建商品搜索索引")]
    public async Task<bool> CreateIndex()
    {
        return await _searchService.CreateIndexAsync();
    }

    /// <summary>
    /// 删除商品搜索索引
    /// </summary>
    [HttpPost]
    [EndpointSummary("删除商品搜索索引")]
    public async Task DeleteIndex()
    {
        await _searchService.DeleteIndexAsync();
    }

    /// <summary>
    /// 刷新商品搜索索引
    /// </summary>
    [HttpPost]
    [EndpointSummary("刷新商品搜索索引")]
    public async Task RefreshIndex()
    {
        await _searchService.RefreshIndexAsync();
    }

    /// <summary>
    /// 新增或覆盖商品搜索文档
    /// </summary>
    /// <param name="document">搜索文档</param>
    [HttpPost]
    [EndpointSummary("新增或覆盖商品搜索文档")]
    public async Task AddSearchDocument([FromBody] GoodsSearchDocument document)
    {
        // The null test comes first, so short-circuit evaluation keeps Id from being read on a
        // null document; an Id of 0 or less is rejected.
        if (document == null || document.Id <= 0)
        {
            throw new AppException("请提供有效的搜索文档", ResultCode.ValidationError);
        }

        await _searchService.AddDocumentAsync(document);
    }

    /// <summary>
    /// 查询商品详情
    /// </summary>
    /// <param name="goodsId">商品ID</param>
    /// <returns>商品详情JSON</returns>
    [HttpPost]
    [EndpointSummary("查询商品详情")]
    public async Task<JsonNode> GetGoodsDetail([FromQuery] long goodsId)
    {
        // AppExceptions, including the NotFound from the helper, pass through unchanged. Any other
        // exception, such as a JsonException from malformed raw text, is rethrown as a
        // BusinessError carrying the same message.
        try
        {
            var raw = await GetRawDataOrThrowAsync(goodsId);
            // JsonNode.Parse returns null for the JSON literal null, so that case is turned into
            // an explicit BusinessError instead of a null response.
            return JsonNode.Parse(raw) ?? throw new AppException("商品详情解析失败", ResultCode.BusinessError);
        }
        catch (Exception ex) when (ex is not AppException)
        {
            throw new AppException(ex.Message, ResultCode.BusinessError);
        }
    }

    /// <summary>
    /// 读取商品原始数据。
    /// </summary>
    /// <param name="goodsId">商品ID</param>
    [HttpPost]
    [EndpointSummary("读取商品原始数据")]
    public async Task<string> GetGoodsRawData([FromQuery] long goodsId)
    {
        try
        {
            // This returns the stored text unparsed, so it works even when the raw data is not
            // valid JSON. Non-App failures are wrapped the same way as in GetGoodsDetail.
            return await GetRawDataOrThrowAsync(goodsId);
        }
        catch (Exception ex) when (ex is not AppException)
        {
            throw new AppException(ex.Message, ResultCode.BusinessError);
        }
    }

    /// <summary>
    /// The ids go to the service as received, and the service's count is returned.
    /// </summary>
    [HttpPost]
    [EndpointSummary("重建商品搜索文档")]
    public async Task<long> RebuildIndex([FromBody] long[] ids)
    {
        return await _goodsService.RebuildSearchIndexAsync(ids);
    }

    /// <summary>
    /// 批量删除商品（从数据库和ES删除）
    /// </summary>
    /// <param name="ids">商品ID数组</param>
    /// <returns>删除数量</returns>
    [HttpPost]
    [EndpointSummary("批量删除商品")]
    public async Task<long> DeleteGoods([FromBody] long[] ids)
    {
        // A null or empty ID array is rejected before the service is called.
        if (ids == null || ids.Length == 0)
        {
            throw new AppException("请提供要删除的商品ID", ResultCode.ValidationError);
        }

        return await _goodsService.DeleteGoodsAsync(ids);
    }

    /// <summary>
    /// 清空 OpenSearch 商品搜索索引并重建空索引（危险操作）
    /// </summary>
    [HttpGet]
    [ActionName("ClearSearch")]
    [EndpointSummary("清空并重建商品搜索索引")]
    public async Task<bool> ClearSearchIndex()
    {
        // This exposes the clear-and-recreate operation as a GET under the action name
        // ClearSearch.
        return await _searchService.ClearIndexAsync();
    }

    /// <summary>
    /// 获取搜索索引中的文档数量
    /// </summary>
    [HttpGet]
    [ActionName("GetSearchCount")]
    [EndpointSummary("统计商品搜索文档数量")]
    public async Task<long> GetSearchDocumentCount()
    {
        return await _searchService.CountDocumentsAsync();
    }

    /// <summary>
    /// 统一解析商品原始数据。
    /// </summary>
    private async Task<string> GetRawDataOrThrowAsync(long goodsId)
    {
        // IDs of zero or less are rejected before storage is touched, so they are never written to
        // NoGoods.txt.
        if (goodsId <= 0) throw new AppException("商品ID无效", ResultCode.ValidationError);

        var raw = await _rawDataStorage.ReadAsync(goodsId);
        // A null from storage counts as missing. The ID is appended as its own line to
        // NoGoods.txt, resolved against the process working directory, under the shared lock, and
        // only then is NotFound thrown. A write failure here would surface instead of the
        // NotFound.
        if (raw == null)
        {
            lock (NoGoodsLock) System.IO.File.AppendAllText("./NoGoods.txt", $"{goodsId}{Environment.NewLine}");
            throw new AppException($"商品原始数据不存在: {goodsId}", ResultCode.NotFound);
        }

        return raw;
    }

    /// <summary>
    /// 获取测试数据文件路径
    /// </summary>
    private static string GetDataFilePath()
    {
        // The application base directory is tried first and the current working directory second;
        // the two can differ when the host is started from another folder.
        var primary = Path.Combine(AppContext.BaseDirectory, "ImportConverters", "data.txt");
        if (System.IO.File.Exists(primary)) return primary;

        var fallback = Path.Combine(Directory.GetCurrentDirectory(), "ImportConverters", "data.txt");
        if (System.IO.File.Exists(fallback)) return fallback;

        return primary;
    }
}
