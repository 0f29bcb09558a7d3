using System.Security.Claims;

namespace MAX.Framework.Security
{
    /// <summary>
    /// 当前登录用户抽象
    /// </summary>
    public interface ICurrentUser
    {
        /// <summary>
        /// When false, the claim-based members below have no authenticated identity to read from.
        /// </summary>
        bool IsAuthenticated { get; }
        string? UserName { get; }
        string? NickName { get; }

        /// <summary>   
        /// 获取用户Claims
        /// </summary>
        IEnumerable<Claim> Claims { get; }

        /// <summary>    
        /// 按类型取 Claim 值
        /// </summary>
        string? GetClaimValue(string claimType);

        /// <summary>
        /// 尝试获取类型化 Claim 值
        /// </summary>
        T? GetClaimValue<T>(string claimType);
    }
}
