using ScadaBase.Common;

namespace ScadaBase.Middleware
{
    /// <summary>
    /// 中间件配置
    /// </summary>
    public class MiddlewareConfig : ConfigBase
    {
        /// <summary>
        /// 中间件驱动
        /// </summary>
        public string Drive { get; set; } = "";

        /// <summary>
        /// 软件配置内容
        /// </summary>
        public string ConfigContent { get; set; } = "";
    }
}
