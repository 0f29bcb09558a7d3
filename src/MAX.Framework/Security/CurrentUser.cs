using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MAX.Framework.Dtos;

namespace MAX.Framework.Security
{
    /// <summary>
    /// 读取当前 HTTP 请求已经过 Token 中间件认证的用户信息。
    /// </summary>
    public class CurrentUser : ICurrentUser
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private ClaimsPrincipal? Principal => _httpContextAccessor.HttpContext?.User;

        /// <summary>
        /// 当前是否已登录。
        /// </summary>
        public bool IsAuthenticated => Principal?.Identity?.IsAuthenticated ?? false;

        /// <summary>
        /// 当前登录用户名。
        /// </summary>
        public string? UserName => GetClaimValue(JwtClaimTypes.UserName);

        /// <summary>
        /// 当前登录用户昵称。
        /// </summary>
        public string? NickName => GetClaimValue(JwtClaimTypes.NickName);

        public IEnumerable<Claim> Claims => Principal?.Claims ?? [];

        /// <summary>
        /// 获取指定声明值。
        /// </summary>
        public string? GetClaimValue(string claimType)
        {
            if (string.IsNullOrWhiteSpace(claimType))
            {
                return null;
            }

            return Principal?.FindFirst(claimType)?.Value;
        }

        /// <summary>
        /// 获取指定声明值并转换为目标类型。
        /// </summary>
        public T? GetClaimValue<T>(string claimType)
        {
            var value = GetClaimValue(claimType);
            if (value == null)
            {
                return default;
            }

            try
            {
                // Nullable 目标按其基础类型转换；Guid 不受 Convert.ChangeType 支持，单独解析
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return type == typeof(Guid)
                    ? (T)(object)Guid.Parse(value)
                    : (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return default;
            }
        }
    }
}
