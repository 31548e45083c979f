namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 选项信息
    /// </summary>
    public class OptionInfo
    {
        /// <summary>
        /// 显示
        /// </summary>
        public string? Show { get; set; }

        /// <summary>
        /// 标签
        /// </summary>
        public string Label { get; set; } = "";

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; } = "";
    }
}
