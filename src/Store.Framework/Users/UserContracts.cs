using Store.Framework.Models;

namespace Store.Users.Contracts;

/// <summary>
/// 用户登录校验。
/// </summary>
public interface IUserAuthenticationService
{
    /// <summary>
    /// 用户名或密码错误时返回 null。
    /// </summary>
    Task<User?> Authenticate(string userName, string password, CancellationToken cancellationToken = default);
}

/// <summary>
/// 用户查询。
/// </summary>
public interface IUserQueryService
{
    /// <summary>
    /// 取得用户所属的主账号：子账号取 parent_user_name 指向的账号，其余为用户本身。
    /// </summary>
    Task<User> GetMainUser(string userName);
}
