using ScadaBase.Common;

namespace ScadaBase.Store
{
    /// <summary>
    /// 存储配置
    /// </summary>
    public class StoreConfig : ConfigBase
    {
        /// <summary>
        /// 存储驱动
        /// </summary>
        public string StoreDrive { get; set; } = "";

        /// <summary>
        /// 存储状态
        /// </summary>
        public bool StoreState { get; set; } = true;

        /// <summary>
        /// 数据格式
        /// </summary>
        public string DataFormat { get; set; } = "string";

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnStr { get; set; } = "";

        /// <summary>
        /// 维持天数
        /// </summary>
        public string KeepDays { get; set; } = "7";

        /// <summary>
        /// 是否定时清除
        /// </summary>
        public bool TimedClear { get; set; }
    }
}
