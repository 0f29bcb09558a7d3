/*
 * Exposes the user-favorites HTTP endpoints under api/CloudGoods; each one checks its request and
 * hands it to IUserFavoritesService. Every handler except RebuildSearchIndex first replaces the
 * user name through ResolveUserName, so later checks and the service see the resolved name. A
 * failed check throws AppException with ResultCode.ValidationError before the service is called.
 * Service results are returned unchanged, except that SaveProductSafety answers ApiResult.Ok() and
 * search wraps its tuple in a PageData.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using MAX.Framework.Security;
using Store.Framework.Base;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Services;

namespace Store.Modules.CloudProduct.Controllers;

/// <summary>
/// 用户收藏相关的接口
/// </summary>
[Route("api/CloudGoods/[action]")]
[ApiVersionNeutral]
public class UserFavoritesController : AppControllerBase
{
    /// <summary>
    /// The service does the storing, grouping and searching; this controller only checks input and
    /// forwards it.
    /// </summary>
    private readonly IUserFavoritesService _favoritesService;
    /// <summary>
    /// Supplies the signed-in identity, which takes precedence over any user name sent in a
    /// request.
    /// </summary>
    private readonly ICurrentUser _currentUser;
    public UserFavoritesController(IUserFavoritesService favoritesService, ICurrentUser currentUser)
    {
        _favoritesService = favoritesService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// 添加收藏
    /// </summary>
    [HttpPost]
    public async Task<int> AddFavorite(AddUserFavoriteRequest request)
    {
        // The null check has to come before ResolveUserName writes into the request, so that an
        // empty body gives a validation error rather than a null dereference.
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }
        // The name is resolved before the blank check, so a signed-in caller passes even when the
        // request name is blank, unless their own name is null.
        request.UserName = ResolveUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        if (request.GoodsIds == null || request.GoodsIds.Count == 0)
        {
            throw new AppException("请提供要收藏的商品编号", ResultCode.ValidationError);
        }
        // Zero passes; only negative ids are rejected here, and whether the group exists is left
        // to the service.
        if (request.GroupId < 0)
        {
            throw new AppException("收藏分组无效", ResultCode.ValidationError);
        }
        return await _favoritesService.AddFavoritesAsync(request);
    }

    [HttpPost]
    public async Task<ApiResult> SaveProductSafety(SaveProductSafetyRequest request)
    {
        // The user name is replaced with the resolved one; no other field is checked in this
        // handler.
        request.UserName = ResolveUserName(request.UserName);
        await _favoritesService.SaveProductSafetyAsync(request);
        return ApiResult.Ok();
    }

    /// <summary>
    /// 取消收藏
    /// </summary>
    [HttpPost]
    public async Task<int> RemoveFavorites(RemoveUserFavoritesRequest request)
    {
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }
        request.UserName = ResolveUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        // At least one id is required, as in AddFavorite; GroupId is not checked here.
        if (request.GoodsIds == null || request.GoodsIds.Count == 0)
        {
            throw new AppException("请提供要取消收藏的商品编号", ResultCode.ValidationError);
        }
        return await _favoritesService.RemoveFavoritesAsync(request);
    }

    /// <summary>
    /// 创建收藏夹
    /// </summary>
    [HttpPost]
    public async Task<bool> CreateGroup(CreateUserFavoriteGroupRequest request)
    {
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }
        request.UserName = ResolveUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        // The group name must be non-blank but is passed on untrimmed.
        if (string.IsNullOrWhiteSpace(request.GroupName))
        {
            throw new AppException("分组名不能为空", ResultCode.ValidationError);
        }
        return await _favoritesService.CreateGroupAsync(request);
    }

    /// <summary>
    /// 获取分组列表
    /// </summary>
    [HttpGet]
    public async Task<List<UserFavoriteGroupDto>> GetGroups(string? userName = null)
    {
        // The name comes from the query string and is resolved the same way as in the body-based
        // handlers.
        var resolved = ResolveUserName(userName);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        return await _favoritesService.GetGroupsAsync(resolved);
    }

    /// <summary>
    /// 获取收藏状态
    /// </summary>
    [HttpPost]
    public async Task<List<bool>> GetFavoriteStatus(UserFavoriteStatusRequest request)
    {
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }
        request.UserName = ResolveUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        // Only the request and the user name are checked here; the flags list comes straight from
        // the service.
        return await _favoritesService.GetFavoriteStatusAsync(request);
    }

    /// <summary>
    /// 搜索收藏
    /// </summary>
    [HttpPost]
    public async Task<PageData<UserFavoriteItem>> SearchFavorites(UserFavoritesSearchRequest request)
    {
        if (request == null)
        {
            throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        }
        request.UserName = ResolveUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
        {
            throw new AppException("用户名不能为空", ResultCode.ValidationError);
        }
        // Paging is 1-based with at most 2000 rows per page, so PageIndex 0 and PageSize 2001 are
        // both rejected.
        if (request.PageIndex < 1)
        {
            throw new AppException("页码必须大于0", ResultCode.ValidationError);
        }
        if (request.PageSize < 1 || request.PageSize > 2000)
        {
            throw new AppException("每页数量必须在1-2000之间", ResultCode.ValidationError);
        }
        // Price and sold ranges must be non-negative with min not above max; for example, MinPrice
        // 10 with MaxPrice 5 fails, while equal bounds such as 5 and 5 pass.
        if (request.MinPrice < 0)
        {
            throw new AppException("最低价格不能小于0", ResultCode.ValidationError);
        }
        if (request.MaxPrice < 0)
        {
            throw new AppException("最高价格不能小于0", ResultCode.ValidationError);
        }
        if (request.MinPrice > request.MaxPrice)
        {
            throw new AppException("最低价格不能大于最高价格", ResultCode.ValidationError);
        }
        if (request.MinSoldQuantity < 0)
        {
            throw new AppException("最低销量不能小于0", ResultCode.ValidationError);
        }
        if (request.MaxSoldQuantity < 0)
        {
            throw new AppException("最高销量不能小于0", ResultCode.ValidationError);
        }
        if (request.MinSoldQuantity > request.MaxSoldQuantity)
        {
            throw new AppException("最低销量不能大于最高销量", ResultCode.ValidationError);
        }
        // Category levels must be filled top-down, so CatId3 with CatId2 null fails even when
        // CatId1 is set.
        if (request.CatId2 != null && request.CatId1 == null)
        {
            throw new AppException("选择二级类目时必须先选择一级类目", ResultCode.ValidationError);
        }
        if (request.CatId3 != null && request.CatId2 == null)
        {
            throw new AppException("选择三级类目时必须先选择二级类目", ResultCode.ValidationError);
        }
        if (request.CatId4 != null && request.CatId3 == null)
        {
            throw new AppException("选择四级类目时必须先选择三级类目", ResultCode.ValidationError);
        }
        if (request.GroupId < 0)
        {
            throw new AppException("收藏分组无效", ResultCode.ValidationError);
        }
        // Only negative platform values are rejected.
        if (request.Platform < 0)
        {
            throw new AppException("平台类型无效", ResultCode.ValidationError);
        }
        // The service returns one page of items plus the total match count, and the response
        // repeats the request's paging values beside them.
        var (list, total) = await _favoritesService.SearchFavoritesAsync(request);
        return new PageData<UserFavoriteItem>()
        {
            List = list,
            Total = total,
            PageSize = request.PageSize,
            PageIndex = request.PageIndex
        };
    }

    /// <summary>
    /// 重建收藏索引
    /// </summary>
    [HttpPost]
    public async Task<long> RebuildSearchIndex()
    {
        // No user-name resolution or input check happens here; the count comes directly from the
        // service.
        return await _favoritesService.RebuildSearchIndexAsync();
    }

    /// <summary>
    /// When signed in, this returns the session name, or empty if that name is null. Otherwise it
    /// returns the trimmed request name, or empty for null; for example, ' abc ' becomes 'abc'.
    /// Callers can therefore test for blank without handling null.
    /// </summary>
    private string ResolveUserName(string? userName)
    {
        // 已登录时以当前用户为准，请求中的用户名只在未登录时使用
        return _currentUser.IsAuthenticated ? _currentUser.UserName ?? string.Empty : userName?.Trim() ?? string.Empty;
    }
}
