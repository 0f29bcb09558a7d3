/*
 * Carries the user name and the name of a new favorite group.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class CreateUserFavoriteGroupRequest {
    public string UserName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}
