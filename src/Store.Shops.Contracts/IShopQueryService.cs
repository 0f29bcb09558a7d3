/*
 * Declares one query contract: returning a shop's expiry time, looked up by its string id.
 */
using System;

namespace Store.Shops.Contracts;

public interface IShopQueryService
{
    DateTime GetExpireTime(string shopId);
}
