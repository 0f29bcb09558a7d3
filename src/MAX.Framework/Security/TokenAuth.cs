using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using MAX.Framework.Dtos;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace MAX.Framework.Security
{
    #region 服务

    /// <summary>
    /// 令牌响应（登录接口可作为响应体返回）
    /// </summary>
    public class TokenResult
    {
        public string TokenType { get; set; } = "Bearer";
        public string Token { get; set; } = string.Empty;
        public uint ExpiresInMinutes { get; set; }
    }

    #endregion

    #region 在线用户

    /// <summary>
    /// 在线用户信息
    /// </summary>
    public class OnlineUserInfo
    {
        public string Jti { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string NickName { get; set; } = string.Empty;
        public string LoginIp { get; set; } = string.Empty;
        public DateTime LoginTime { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
    }

    public sealed class OnlineUserStore : IOnlineUserStore
    {
        private IFreeSql _db;
        private TokenService _tokens;

        public OnlineUserStore(IFreeSql db, TokenService tokens)
        {
            _db = db;
            _tokens = tokens;
        }

        public void SignIn(OnlineUserInfo info) => throw new NotSupportedException("请通过 ITokenService 签发数据库令牌");

        public void SignOut(string userName)
        {
            _tokens.Revoke(userName, null);
        }

        /// <summary>
        /// 吊销用户指定会话的令牌。
        /// </summary>
        public void SignOutSession(string userName, string jti)
        {
            _tokens.Revoke(userName, jti);
        }

        /// <summary>
        /// 判断令牌对应的会话是否仍然有效。
        /// 过期或被吊销的会话返回 false。
        /// </summary>
        public bool IsTokenActive(string userName, string jti)
        {
            return GetOnlineUsers().Any(x => x.UserName == userName && x.Jti == jti);
        }

        public IReadOnlyList<OnlineUserInfo> GetOnlineUsers()
        {
            var now = _tokens.CurrentTime;
            var cutoff = _tokens.AbsoluteCutoff;
            return _db.Select<UserToken, TokenAccount>()
                .InnerJoin((t, u) => t.UserName == u.UserName)
                .Where((t, u) => !t.Revoked && t.ExpiresAt > now && t.CreatedAt > cutoff)
                .OrderByDescending((t, u) => t.CreatedAt)
                .ToList((t, u) => new OnlineUserInfo
                {
                    Jti = t.Id.ToString(),
                    UserName = u.UserName,
                    NickName = u.NickName,
                    LoginIp = t.Ip ?? string.Empty,
                    LoginTime = t.CreatedAt,
                    ExpiresAt = t.ExpiresAt
                });
        }

        public int Count => GetOnlineUsers().Count;
    }

    #endregion

    #region 令牌认证处理器

    /// <summary>
    /// Bearer 令牌认证处理器：解析 Token 并注入声明；未认证返回 401，无权限返回 403。
    /// </summary>
    public sealed class TokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly ITokenService _tokens;
        private readonly IConfiguration _configuration;
        private readonly IHostEnvironment _environment;

        public TokenAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            System.Text.Encodings.Web.UrlEncoder encoder,
            ITokenService tokens,
            IConfiguration configuration,
            IHostEnvironment environment)
            : base(options, logger, encoder)
        {
            _tokens = tokens;
            _configuration = configuration;
            _environment = environment;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var authorization = Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return AuthenticateResult.NoResult();

            var token = authorization[7..].Trim();
            var devSection = _configuration.GetSection("TokenAuth:DevelopmentToken");
            if (_environment.IsDevelopment()
                && devSection.GetValue<bool>("Enabled")
                && !string.IsNullOrWhiteSpace(devSection["Token"])
                && !string.IsNullOrWhiteSpace(devSection["UserName"])
                && string.Equals(token, devSection["Token"], StringComparison.Ordinal))
            {
                var claims = new ClaimsIdentity([
                    new Claim(JwtClaimTypes.UserName, devSection["UserName"]!),
                    new Claim(JwtClaimTypes.NickName, "开发测试用户")
                ], Scheme.Name);
                return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(claims), Scheme.Name));
            }

            var principal = await _tokens.ValidateTokenAsync(token);
            return principal == null
                ? AuthenticateResult.Fail("登录已失效，请重新登录")
                : AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = StatusCodes.Status401Unauthorized;
            Response.Headers.WWWAuthenticate = "Bearer";
            return Response.WriteAsJsonAsync(ApiResult.Fail("未授权：请先登录或携带有效的访问令牌", StatusCodes.Status401Unauthorized));
        }

        protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return Response.WriteAsJsonAsync(ApiResult.Fail("禁止访问：当前账号没有权限执行该操作", StatusCodes.Status403Forbidden));
        }
    }

    #endregion
}
