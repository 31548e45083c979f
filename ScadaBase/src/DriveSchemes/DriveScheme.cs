using System.Collections.Generic;

namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 采集驱动方案
    /// </summary>
    public class DriveScheme : DriveSchemeBase
    {
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// 描述
        /// </summary>
        public string Descrip { get; set; } = "";

        /// <summary>
        /// 支持的最小系统版本
        /// </summary>
        public string MinSystemVersion { get; set; } = "";

        /// <summary>
        /// 采集设备属性信息
        /// </summary>
        public List<PropInfo> DeviceProp { get; set; } = new List<PropInfo>();

        /// <summary>
        /// 因子属性信息
        /// </summary>
        public List<PropInfo> FactorProp { get; set; } = new List<PropInfo>();

        /// <summary>
        /// 因子详情
        /// </summary>
        public string? FactorDetail { get; set; }
    }
}
