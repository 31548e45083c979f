namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 中间件驱动方案
    /// </summary>
    public class MiddlewareDriveScheme : DriveSchemeBase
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
    }
}
