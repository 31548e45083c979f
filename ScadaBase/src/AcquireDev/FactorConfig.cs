using ScadaBase.Common;

namespace ScadaBase.AcquireDev
{
    /// <summary>
    /// 因子配置
    /// </summary>
    public class FactorConfig : ConfigBase
    {
        /// <summary>
        /// 是否存储
        /// </summary>
        public bool Store { get; set; }
    }
}
