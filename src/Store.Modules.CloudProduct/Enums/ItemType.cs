/*
 * Enums for goods search order, source platform and favorites order, with explicit values from
 * zero.
 */
namespace Store.Modules.CloudProduct.Enums;

public enum GoodsSearchSortBy
{
    Relevance = 0,
    PriceAsc = 1,
    PriceDesc = 2,
    SoldDesc = 3
}
public enum PlatformType
{
    None = 0,
    PDD = 1,
    WX = 2
}
public enum UserFavoritesSortBy
{
    CreatedTimeDesc = 0,
    CreatedTimeAsc = 1,
    PriceAsc = 2,
    PriceDesc = 3,
    SoldDesc = 4
}
