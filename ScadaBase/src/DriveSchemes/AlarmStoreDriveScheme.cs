namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 报警存储驱动方案
    /// </summary>
    public class AlarmStoreDriveScheme : DriveSchemeBase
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
