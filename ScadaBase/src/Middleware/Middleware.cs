using ScadaBase.AcquireDev;

namespace ScadaBase.Middleware
{
    /// <summary>
    /// 中间件
    /// </summary>
    public class Middleware
    {
        /// <summary>
        /// 实例化一个中间件
        /// </summary>
        /// <param name="config">中间件配置</param>
        public Middleware(MiddlewareConfig config)
        {
            // The configuration is held as given; it is not copied.
            Config = config;
        }

        /// <summary>
        /// 中间件配置
        /// </summary>
        public MiddlewareConfig Config { get; set; }
    }
}
