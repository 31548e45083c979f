namespace ScadaBase.Common
{
    /// <summary>
    /// 用户信息
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 用户标识
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string? UserName { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// MD5密码
        /// </summary>
        public string? MD5Password { get; set; }

        /// <summary>
        /// 权限
        /// </summary>
        public string? Rights { get; set; }
    }
}
