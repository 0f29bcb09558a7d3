namespace MAX.Framework.Dtos
{
    /// <summary>
    /// 统一业务响应码
    /// 成功码为 200，其余按业务类型分配
    /// 401/403 由认证授权处理
    /// </summary>
    public static class ResultCode
    {
        /// <summary>
        /// 成功
        /// </summary>
        public const int Success = 200;

        /// <summary>
        /// 失败
        /// </summary>
        public const int Fail = 500;

        /// <summary>
        /// 未授权，请先登录
        /// </summary>
        public const int Unauthorized = 401;

        /// <summary>
        /// 禁止访问，权限不足
        /// </summary>
        public const int Forbidden = 403;

        /// <summary>
        /// 资源不存在
        /// </summary>
        public const int NotFound = 404;

        /// <summary>
        /// 参数验证错误
        /// </summary>
        public const int ValidationError = 1001;

        /// <summary>
        /// 业务逻辑错误
        /// </summary>
        public const int BusinessError = 2001;

        /// <summary>
        /// 系统错误
        /// </summary>
        public const int ServerError = 5000;
    }
}
