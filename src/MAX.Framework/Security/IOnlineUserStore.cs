namespace MAX.Framework.Security
{
    /// <summary>
    /// 在线会话存储抽象 —— 强制下线、单账号单设备靠这个。
    /// </summary>
    public interface IOnlineUserStore
    {
        /// <summary>新增/覆盖此用户的最新会话</summary>
        void SignIn(OnlineUserInfo info);

        /// <summary>此 token 是不是该用户当前有效的会话（单设备靠它踢老号）</summary>
        bool IsTokenActive(string userName, string jti);

        /// <summary>剔除整个账号（强制下线）</summary>
        void SignOut(string userName);

        /// <summary>剔除某个账号的某个会话（结合 jti）</summary>
        void SignOutSession(string userName, string jti);

        /// <summary>取当前全部在线会话</summary>
        IReadOnlyList<OnlineUserInfo> GetOnlineUsers();

        /// <summary>在线数量</summary>
        int Count { get; }
    }
}
