using System.Collections.Generic;

namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 存储驱动方案
    /// </summary>
    public class StoreDriveScheme : DriveSchemeBase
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
        /// 存储属性信息
        /// </summary>
        public List<PropInfo> Prop { get; set; } = new List<PropInfo>();
    }
}
