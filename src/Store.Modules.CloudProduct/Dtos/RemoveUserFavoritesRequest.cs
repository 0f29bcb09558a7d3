/*
 * Names a user and the goods IDs to remove from that user's favorites.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class RemoveUserFavoritesRequest {
    public string UserName { get; set; } = string.Empty;

    public List<long> GoodsIds { get; set; } = new();
}
