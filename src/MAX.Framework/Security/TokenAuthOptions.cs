namespace MAX.Framework.Security
{
    /// <summary>
    /// 令牌认证配置
    /// </summary>
    public sealed class TokenAuthOptions
    {
        /// <summary>
        /// 空闲有效期（天）
        /// </summary>
        public int IdleDays { get; set; } = 7;

        /// <summary>
        /// 绝对最长有效期（天）
        /// </summary>
        public int AbsoluteMaxDays { get; set; } = 30;

        /// <summary>
        /// 续期间隔（分钟）：滚动续期的最小间隔
        /// </summary>
        public int RenewIntervalMinutes { get; set; } = 10;

        /// <summary>
        /// 每个用户允许的最大同时在线设备数。
        /// </summary>
        public int MaxDevicesPerUser { get; set; } = 0;

        /// <summary>
        /// 令牌校验结果的进程内缓存秒数。
        /// </summary>
        public int CacheSeconds { get; set; } = 30;
    }
}
