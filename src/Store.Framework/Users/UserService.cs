/*
 * Checks logins and resolves main accounts by reading users through the injected repository, one
 * query per lookup.
 */
using System.Security.Cryptography;
using System.Text;
using MAX.Core.DependencyInjection;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using Store.Framework.Models;
using Store.Framework.Repositorys;
using Store.Users.Contracts;

namespace Store.Framework.Users;

/// <summary>
/// 基于 wxxd.User 的用户服务；Password 列保存密码的 MD5 十六进制串。
/// </summary>
public class UserService(SqlRepository repository) : IUserAuthenticationService, IUserQueryService, IScopedDependency
{
    public async Task<User?> Authenticate(string userName, string password, CancellationToken cancellationToken = default)
    {
        var user = await repository.Select.Where(x => x.UserName == userName).FirstAsync(cancellationToken);
        // Convert.ToHexString yields uppercase hex, and the case-insensitive compare also accepts
        // lowercase stored hashes. A user that was not found gives a null Password, which never
        // equals the hash.
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password)));
        return string.Equals(user?.Password, hash, StringComparison.OrdinalIgnoreCase) ? user : null;
    }

    public async Task<User> GetMainUser(string userName)
    {
        var user = await FindAsync(userName);
        // Only one parent level is followed. A blank ParentUserName means the user is its own main
        // account, and a parent that can't be found throws NotFound.
        return string.IsNullOrWhiteSpace(user.ParentUserName) ? user : await FindAsync(user.ParentUserName);
    }

    private async Task<User> FindAsync(string userName) =>
        await repository.Select.Where(x => x.UserName == userName).FirstAsync()
        ?? throw new AppException("用户不存在", ResultCode.NotFound);
}
