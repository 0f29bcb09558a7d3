using System.Security.Claims;

namespace MAX.Framework.Security
{
    /// <summary>
    /// 自定义 claimType 常量，统一生产和消费端。
    /// 官方常量（ClaimTypes.Name）注意：JWT 里写的 "name" 会被 .NET 截断，
    /// 用自定义 claimType 可完全避开。
    /// 预留：扩展字段时优先复用本类。
    /// User ID      → ClaimTypes.NameIdentifier（必须存在）
    /// User name    → JwtClaimTypes.UserName
    /// User nickname→ JwtClaimTypes.NickName
    /// 过期时间 exp → JwtBearer 自动验 token 合法性
    /// token id     → JwtClaimTypes.Jti（供反查会话表）
    /// </summary>
    public static class JwtClaimTypes
    {
        /// <summary>自定义：用户名（避开 .NET 默认命名空间）</summary>
        public const string UserName = "user_name";

        /// <summary>自定义：昵称</summary>
        public const string NickName = "nick_name";

        /// <summary>自定义：jti，关联数据库ID，可以注销</summary>
        public const string Jti = "jti";
    }
}
