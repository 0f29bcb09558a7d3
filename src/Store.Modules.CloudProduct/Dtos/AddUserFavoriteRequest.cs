/*
 * Carries a user name, a favorite group ID and the list of goods IDs to add to that group.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class AddUserFavoriteRequest {
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// 收藏分组 ID
    /// </summary>
    public int GroupId { get; set; }

    public List<long> GoodsIds { get; set; } = new();
}
