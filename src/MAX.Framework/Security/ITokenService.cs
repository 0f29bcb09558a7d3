using System.Security.Claims;

namespace MAX.Framework.Security
{
    /// <summary>
    /// Token 服务抽象（签发 + 校验）。
    /// </summary>
    public interface ITokenService
    {
        /// <summary>用 claims 签发一个 Token（结果含 UTC 过期时间）</summary>
        TokenResult CreateToken(IEnumerable<Claim> claims, string? loginIp = null, string? deviceId = null, string? deviceName = null);

        /// <summary>校验一个 Token 并返回其 claims（无效则 Principal 为 null）</summary>
        Task<ClaimsPrincipal?> ValidateTokenAsync(string token);
    }
}
