/*
 * Keeps each user's goods favorites and favorite groups in database tables and mirrors every
 * favorite into a search index document keyed by user and goods. Every public method that takes a
 * user name first resolves it through IUserQueryService to the main user, so rows and documents
 * are always stored under that account. Methods that write favorites hold the favorites lock from
 * GoodsIndexLock. When the index write fails, database changes are undone by hand or, for the
 * safety flag, left uncommitted. Searches read only the index, while status and group listings
 * read only the database.
 */
using MAX.Core.DependencyInjection;
using MAX.Framework.Validation;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using FreeSql;
using FreeSql.DataAnnotations;
using Store.Modules.CloudProduct.Dtos;
using Store.Modules.CloudProduct.Entities;
using Store.Modules.CloudProduct.Enums;
using Store.Modules.CloudProduct.Repositorys;
using Store.Users.Contracts;
using Microsoft.Extensions.Logging;

namespace Store.Modules.CloudProduct.Services;

internal class UserFavoritesService : IUserFavoritesService, IScopedDependency
{
    /// <summary>
    /// Display name for group id 0, which has no group row. Any favorite with GroupId 0 or below is
    /// shown under this name in documents and group listings.
    /// </summary>
    public const string DefaultGroupName = "默认分组";
    /// <summary>
    /// Number of documents sent per index call during a rebuild; for example, 4500 documents go out
    /// as 2000, 2000 and 500.
    /// </summary>
    private const int RebuildBatchSize = 2000;
    private readonly UserGoodsFavoriteRepository _favoriteRepository;
    private readonly UserGoodsFavoriteGroupRepository _groupRepository;
    private readonly GoodsRepository _goodsRepository;
    private readonly IUserQueryService _queryService;
    private readonly GoodsIndexLock _indexLock;
    private readonly IUserFavoritesIndexService _indexService;
    private readonly ILogger<UserFavoritesService> _logger;

    public UserFavoritesService(UserGoodsFavoriteRepository favoriteRepository, UserGoodsFavoriteGroupRepository groupRepository, GoodsRepository goodsRepository, IUserQueryService queryService, IUserFavoritesIndexService indexService, ILogger<UserFavoritesService> logger, GoodsIndexLock indexLock)
    {
        _favoriteRepository = favoriteRepository;
        _groupRepository = groupRepository;
        _goodsRepository = goodsRepository;
        _queryService = queryService;
        _indexService = indexService;
        _indexLock = indexLock; _logger = logger;
    }

    /// <summary>
    /// Returns the number of documents indexed, one for each valid requested goods whether or not
    /// it was already favorited. For example, a request for [5, 7], where 5 is already in the
    /// target group and 7 is new, returns 2.
    /// </summary>
    public async Task<int> AddFavoritesAsync(AddUserFavoriteRequest request)
    {
        if (request == null) throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        var userName = request.UserName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);
        var mainUser = await _queryService.GetMainUser(userName);
        userName = mainUser.UserName;
        // Drops non-positive ids and duplicates, so [5, 0, 5, -1, 7] becomes [5, 7].
        var goodsIds = request.GoodsIds?.Where(x => x > 0).Distinct().ToList() ?? [];
        if (goodsIds.Count == 0) throw new AppException("请提供要收藏的商品编号", ResultCode.ValidationError);
        // GroupId 0 means the default group; any positive id must be a group owned by this user.
        if (request.GroupId < 0) throw new AppException("收藏分组无效", ResultCode.ValidationError);

        // The lock stays held until the method returns, so the database writes and the index write
        // run without interleaving with other callers of this class that take the same lock.
        await using var _ = await _indexLock.AcquireFavoritesAsync();
        if (request.GroupId > 0)
        {
            var group = await _groupRepository.Select
                .Where(x => x.Id == request.GroupId && x.UserName == userName)
                .FirstAsync();
            if (group == null) throw new AppException($"收藏分组不存在: {request.GroupId}", ResultCode.ValidationError);
        }

        var groupName = await ResolveGroupNameAsync(userName, request.GroupId);
        // Only goods with Status 0 can be favorited. Ids that are unknown or have another status
        // are silently skipped, and if none remain nothing is written and 0 is returned.
        var goodsList = await _goodsRepository.Select
            .Where(x => goodsIds.Contains(x.GoodsId) && x.Status == 0)
            .ToListAsync();
        if (goodsList.Count == 0) return 0;

        var goodsMap = new Dictionary<long, GoodsEntity>();
        foreach (var goods in goodsList) goodsMap[goods.GoodsId] = goods;

        var existingList = await _favoriteRepository.Select
            .Where(x => x.UserName == userName && goodsIds.Contains(x.GoodsId))
            .ToListAsync();
        var existingMap = new Dictionary<long, UserGoodsFavoriteEntity>();
        foreach (var favorite in existingList) existingMap[favorite.GoodsId] = favorite;

        // These lists record exactly what CompensateWriteFailureAsync must undo: new rows to
        // delete and moved rows with their former group.
        var insertedIds = new List<long>();
        var changedGroupIds = new List<(long Id, int PreviousGroupId)>();
        var documents = new List<UserFavoritesSearchDocument>();
        try
        {
            foreach (var goods in goodsMap.Values)
            {
                if (!existingMap.TryGetValue(goods.GoodsId, out var favorite))
                {
                    favorite = new UserGoodsFavoriteEntity { UserName = userName, GoodsId = goods.GoodsId, GroupId = request.GroupId, CreatedAt = DateTime.Now };
                    try
                    {
                        await _favoriteRepository.InsertAsync(favorite);
                        insertedIds.Add(favorite.Id);
                    }
                    catch (Exception ex)
                    {
                        favorite = await _favoriteRepository.Select
                            .Where(x => x.UserName == userName && x.GoodsId == goods.GoodsId)
                            .FirstAsync();
                        if (favorite == null)
                            throw new AppException($"收藏商品失败（{goods.GoodsId}）: {ex.Message}", ResultCode.BusinessError);
                    }
                }

                // An existing favorite in a different group is moved to the requested one. Its
                // former group is recorded before the update so it can be restored.
                if (favorite.GroupId != request.GroupId)
                {
                    changedGroupIds.Add((favorite.Id, favorite.GroupId));
                    await _favoriteRepository.Orm.Update<UserGoodsFavoriteEntity>()
                        .Set(x => x.GroupId, request.GroupId)
                        .Where(x => x.Id == favorite.Id)
                        .ExecuteAffrowsAsync();
                    favorite.GroupId = request.GroupId;
                }
                documents.Add(BuildDocument(favorite, goods, groupName));
            }
        }
        catch
        {
            // A failure partway through the loop undoes the rows written so far, then rethrows the
            // original exception.
            await CompensateWriteFailureAsync(insertedIds, changedGroupIds);
            throw;
        }

        // The index is written only after all database changes succeed. If indexing fails, those
        // changes are reverted so the table and the index keep matching.
        try { await _indexService.IndexDocumentsAsync(documents); }
        catch
        {
            await CompensateWriteFailureAsync(insertedIds, changedGroupIds);
            throw;
        }
        return documents.Count;
    }
    public async Task SaveProductSafetyAsync(SaveProductSafetyRequest request)
    {
        RequestValidator.Validate(request);
        // NumberStyles.None accepts plain digits only: "0012" parses as 12, while "+5", " 5" and
        // "0" are rejected.
        if (!long.TryParse(request.ProductId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var goodsId) || goodsId <= 0) throw new AppException("商品编号必须是正整数", ResultCode.ValidationError);
        var userName = (await _queryService.GetMainUser(request.UserName.Trim())).UserName;
        await using var _ = await _indexLock.AcquireFavoritesAsync();
        // The flag update runs inside a transaction that is committed only after the index update
        // succeeds. If the index call throws, the database change is never committed.
        using var work = _favoriteRepository.Orm.CreateUnitOfWork();
        work.GetOrBeginTransaction(true);
        var favorite = await work.Orm.Select<UserGoodsFavoriteEntity>().Where(x => x.UserName == userName && x.GoodsId == goodsId).FirstAsync()
            ?? throw new AppException("该用户尚未收藏此商品", ResultCode.NotFound);
        await work.Orm.Update<UserGoodsFavoriteEntity>().Set(x => x.IsSafe, request.IsSafe).Where(x => x.Id == favorite.Id).ExecuteAffrowsAsync();
        // The null-forgiving access throws if IsSafe has no value. The document id is built
        // exactly as BuildDocument builds it, so this hits the same document.
        await _indexService.UpdateSafetyAsync(UserFavoritesSearchDocument.BuildId(favorite.UserName, goodsId), request.IsSafe!.Value);
        work.Commit();
    }

    public async Task<int> RemoveFavoritesAsync(RemoveUserFavoritesRequest request)
    {
        if (request == null) throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        var userName = request.UserName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);
        var goodsIds = request.GoodsIds?.Where(x => x > 0).Distinct().ToList() ?? [];
        if (goodsIds.Count == 0) throw new AppException("请提供要取消收藏的商品编号", ResultCode.ValidationError);
        userName = (await _queryService.GetMainUser(userName)).UserName;

        await using var _ = await _indexLock.AcquireFavoritesAsync();
        // The rows are loaded before deleting so they can be reinserted if the index deletion
        // fails. The returned count is the number of rows that existed.
        var favorites = await _favoriteRepository.Select
            .Where(x => x.UserName == userName && goodsIds.Contains(x.GoodsId))
            .ToListAsync();
        if (favorites.Count == 0) return 0;

        await _favoriteRepository.Orm.Delete<UserGoodsFavoriteEntity>()
            .Where(x => x.UserName == userName && goodsIds.Contains(x.GoodsId))
            .ExecuteAffrowsAsync();
        try { await _indexService.DeleteDocumentsAsync(favorites.Select(x => UserFavoritesSearchDocument.BuildId(x.UserName, x.GoodsId))); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除收藏索引失败，回补数据库收藏记录。UserName={UserName} Count={Count}", userName, favorites.Count);
            // Reinserts the loaded entities to restore the database after the index failed, then
            // rethrows.
            await _favoriteRepository.InsertAsync(favorites);
            throw;
        }
        return favorites.Count;
    }

    public async Task<bool> CreateGroupAsync(CreateUserFavoriteGroupRequest request)
    {
        if (request == null) throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        var userName = request.UserName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);
        var groupName = request.GroupName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(groupName)) throw new AppException("分组名不能为空", ResultCode.ValidationError);
        // The length limit is checked after trimming. A duplicate name for the same user returns
        // false instead of throwing.
        if (groupName.Length > 255) throw new AppException("分组名长度不能超过255个字符", ResultCode.ValidationError);
        userName = (await _queryService.GetMainUser(userName)).UserName;

        var existing = await _groupRepository.Select
            .Where(x => x.UserName == userName && x.GroupName == groupName)
            .FirstAsync();
        if (existing != null) return false;

        await _groupRepository.InsertAsync(new UserGoodsFavoriteGroupEntity { UserName = userName, GroupName = groupName });
        return true;
    }

    public async Task<List<UserFavoriteGroupDto>> GetGroupsAsync(string userName)
    {
        userName = userName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);
        userName = (await _queryService.GetMainUser(userName)).UserName;

        var groups = await _groupRepository.Select
            .Where(x => x.UserName == userName)
            .OrderBy(x => x.Id)
            .ToListAsync();

        // Counts favorites for each GroupId across the user's rows, including group 0. Counts for
        // group ids that have no matching group row are never listed.
        var countMap = (await _favoriteRepository.Select
                .Where(x => x.UserName == userName)
                .GroupBy(x => x.GroupId)
                .ToListAsync(x => new { GroupId = x.Key, Count = x.Count() }))
            .ToDictionary(x => x.GroupId, x => (long)x.Count);

        var result = new List<UserFavoriteGroupDto>();
        // The default group is listed first, and only when it holds favorites, whereas real groups
        // are always listed, even with zero. For example, groups 3 and 8 with counts {0: 2, 3: 5}
        // give [default 2, group 3 5, group 8 0].
        if (countMap.TryGetValue(0, out var defaultCount) && defaultCount > 0)
        {
            result.Add(new UserFavoriteGroupDto
            {
                Id = 0,
                UserName = userName,
                GroupName = DefaultGroupName,
                FavoriteCount = defaultCount,
            });
        }

        result.AddRange(groups.Select(x => new UserFavoriteGroupDto
        {
            Id = x.Id,
            UserName = x.UserName,
            GroupName = x.GroupName,
            FavoriteCount = countMap.TryGetValue((int)x.Id, out var count) ? count : 0,
        }));
        return result;
    }

    public async Task<List<bool>> GetFavoriteStatusAsync(UserFavoriteStatusRequest request)
    {
        if (request == null) throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        var userName = request.UserName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);

        // The result lines up one-to-one with the input, duplicates and invalid ids included. For
        // example, [7, -1, 7, 9] with only 7 favorited gives [true, false, true, false].
        var goodsIds = request.GoodsIds ?? [];
        if (goodsIds.Count == 0) return [];
        var validIds = goodsIds.Where(x => x > 0).Distinct().ToList();
        var favoritedIds = new HashSet<long>();
        // The main user is looked up only when at least one id is positive; otherwise every entry
        // is false.
        if (validIds.Count > 0)
        {
            userName = (await _queryService.GetMainUser(userName)).UserName;
            var favorited = await _favoriteRepository.Select
                .Where(x => x.UserName == userName && validIds.Contains(x.GoodsId))
                .ToListAsync(x => x.GoodsId);
            favoritedIds = favorited.ToHashSet();
        }

        return goodsIds.Select(x => x > 0 && favoritedIds.Contains(x)).ToList();
    }

    public async Task<(List<UserFavoriteItem> Items, long Total)> SearchFavoritesAsync(UserFavoritesSearchRequest request)
    {
        if (request == null) throw new AppException("请求参数不能为空", ResultCode.ValidationError);
        var userName = request.UserName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(userName)) throw new AppException("用户名不能为空", ResultCode.ValidationError);

        var mainUser = await _queryService.GetMainUser(userName);
        // The request is changed in place so the index search filters by the main user's name.
        request.UserName = mainUser.UserName;
        var searchResult = await _indexService.SearchAsync(request, ParseSortBy(request.SortBy));
        var list = searchResult.Items.Select(ToItem).ToList();
        return (list, searchResult.Total);
    }

    public async Task<long> RebuildSearchIndexAsync()
    {
        await using var _ = await _indexLock.AcquireFavoritesAsync();
        // The index is cleared before reading the database. A failure after this leaves only the
        // batches written so far.
        await _indexService.ClearIndexAsync();
        var favorites = await _favoriteRepository.Select.OrderBy(x => x.Id).ToListAsync();
        if (favorites.Count == 0) return 0L;
        var goodsIds = favorites.Select(x => x.GoodsId).Distinct().ToList();
        var goodsMap = new Dictionary<long, GoodsEntity>();
        // Goods are loaded whatever their Status, unlike AddFavoritesAsync, so favorites of goods
        // with other statuses are still indexed.
        foreach (var goods in await _goodsRepository.Select.Where(x => goodsIds.Contains(x.GoodsId)).ToListAsync()) goodsMap[goods.GoodsId] = goods;
        var groupIds = favorites.Where(x => x.GroupId > 0).Select(x => (long)x.GroupId).Distinct().ToList();
        var groupMap = new Dictionary<int, string>();
        if (groupIds.Count > 0)
        {
            var groups = await _groupRepository.Select.Where(x => groupIds.Contains(x.Id)).ToListAsync();
            foreach (var group in groups) groupMap[(int)group.Id] = group.GroupName;
        }

        var documents = new List<UserFavoritesSearchDocument>();
        var missingCount = 0;
        foreach (var favorite in favorites)
        {
            // Favorites whose goods row no longer exists produce no document and are counted only
            // for the log line.
            if (!goodsMap.TryGetValue(favorite.GoodsId, out var goods)) { missingCount++; continue; }
            // The name is chosen the same way as in ResolveGroupNameAsync: a non-positive id gives
            // the default name, and an unknown group gives an empty name.
            var groupName = favorite.GroupId <= 0 ? DefaultGroupName : groupMap.TryGetValue(favorite.GroupId, out var name) ? name : string.Empty;
            documents.Add(BuildDocument(favorite, goods, groupName));
        }

        for (var offset = 0; offset < documents.Count; offset += RebuildBatchSize)
        {
            var batch = documents.Skip(offset).Take(RebuildBatchSize);
            await _indexService.IndexDocumentsAsync(batch);
        }

        _logger.LogInformation("用户收藏索引重建完成：收藏 {FavoriteCount} 条，写入索引 {IndexedCount} 条，商品缺失跳过 {MissingCount} 条。", favorites.Count, documents.Count, missingCount);
        return documents.Count;
    }

    /// <summary>
    /// Undo is best-effort. It deletes newly inserted rows and puts moved rows back one by one,
    /// since each may have had a different group. Its own errors are logged and swallowed so the
    /// caller rethrows the original exception.
    /// </summary>
    private async Task CompensateWriteFailureAsync(List<long> insertedIds, List<(long Id, int PreviousGroupId)> changedGroupIds)
    {
        try
        {
            if (insertedIds.Count > 0)
                await _favoriteRepository.Orm.Delete<UserGoodsFavoriteEntity>()
                    .Where(x => insertedIds.Contains(x.Id))
                    .ExecuteAffrowsAsync();
            foreach (var (id, previousGroupId) in changedGroupIds)
                await _favoriteRepository.Orm.Update<UserGoodsFavoriteEntity>()
                    .Set(x => x.GroupId, previousGroupId)
                    .Where(x => x.Id == id)
                    .ExecuteAffrowsAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "回滚用户收藏记录失败。Inserted={InsertedCount} GroupChanged={GroupChangedCount}", insertedIds.Count, changedGroupIds.Count); }
    }

    /// <summary>
    /// A group that does not exist or belongs to another user yields an empty name rather than an
    /// error.
    /// </summary>
    private async Task<string> ResolveGroupNameAsync(string userName, int groupId)
    {
        if (groupId <= 0) return DefaultGroupName;
        var group = await _groupRepository.Select
            .Where(x => x.Id == groupId && x.UserName == userName)
            .FirstAsync();
        return group?.GroupName ?? string.Empty;
    }

    /// <summary>
    /// Goods fields are copied when the document is built. Within this class, only re-adding the
    /// favorite or a rebuild refreshes them. A null Title becomes an empty string.
    /// </summary>
    private static UserFavoritesSearchDocument BuildDocument(UserGoodsFavoriteEntity favorite, GoodsEntity goods, string groupName)
    {
        return new UserFavoritesSearchDocument
        {
            Id = UserFavoritesSearchDocument.BuildId(favorite.UserName, favorite.GoodsId),
            FavId = favorite.Id,
            IsSafe = favorite.IsSafe,
            UserName = favorite.UserName,
            GroupId = favorite.GroupId,
            GroupName = groupName,
            GoodsId = goods.GoodsId,
            Platform = goods.Platform,
            Title = goods.Title ?? string.Empty,
            ThumbUrl = goods.ThumbUrl,
            CatId1 = goods.CatId1,
            CatId2 = goods.CatId2,
            CatId3 = goods.CatId3,
            CatId4 = goods.CatId4,
            MinPrice = goods.MinPrice,
            SoldQuantity = goods.SoldQuantity,
            CreatedAt = favorite.CreatedAt,
        };
    }

    /// <summary>
    /// The item Id is the database row id carried in FavId, not the document id.
    /// </summary>
    private static UserFavoriteItem ToItem(UserFavoritesSearchDocument document)
    {
        return new UserFavoriteItem
        {
            Id = document.FavId,
            IsSafe = document.IsSafe,
            UserName = document.UserName,
            GroupId = document.GroupId,
            GroupName = document.GroupName,
            GoodsId = document.GoodsId,
            Platform = document.Platform,
            Title = document.Title,
            ThumbUrl = document.ThumbUrl,
            CatId1 = document.CatId1,
            CatId2 = document.CatId2,
            CatId3 = document.CatId3,
            CatId4 = document.CatId4,
            MinPrice = document.MinPrice,
            SoldQuantity = document.SoldQuantity,
            CreatedAt = document.CreatedAt,
        };
    }

    /// <summary>
    /// Parsing ignores case, and a blank or unknown value falls back to CreatedTimeDesc. Numeric
    /// strings also parse, even to values the enum does not define.
    /// </summary>
    private static UserFavoritesSortBy ParseSortBy(string sortBy)
    {
        if (string.IsNullOrWhiteSpace(sortBy)) return UserFavoritesSortBy.CreatedTimeDesc;
        return Enum.TryParse(sortBy, true, out UserFavoritesSortBy parsed)
            ? parsed
            : UserFavoritesSortBy.CreatedTimeDesc;
    }
}
