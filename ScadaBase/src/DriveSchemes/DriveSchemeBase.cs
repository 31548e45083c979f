namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 驱动方案基类
    /// </summary>
    public class DriveSchemeBase
    {
        /// <summary>
        /// 标识
        /// </summary>
        public string Id { get; set; } = "";

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; } = "";
    }
}
