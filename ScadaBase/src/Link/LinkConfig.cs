using ScadaBase.Common;

namespace ScadaBase.Link
{
    /// <summary>
    /// 链路配置
    /// </summary>
    public class LinkConfig : ConfigBase
    {
        /// <summary>
        /// 链路驱动
        /// </summary>
        public string LinkDrive { get; set; } = "";
    }
}
