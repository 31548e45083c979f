using System.Collections.Generic;

namespace ScadaBase.DriveSchemes
{
    /// <summary>
    /// 属性信息
    /// </summary>
    public class PropInfo
    {
        /// <summary>
        /// 关键字
        /// </summary>
        public string Key { get; set; } = "";

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; } = "";

        /// <summary>
        /// 默认值
        /// </summary>
        public string Default { get; set; } = "";

        /// <summary>
        /// 最小值
        /// </summary>
        public double? Min { get; set; }

        /// <summary>
        /// 最大值
        /// </summary>
        public double? Max { get; set; }

        /// <summary>
        /// 正则表达式
        /// </summary>
        public string? Reg { get; set; }

        /// <summary>
        /// 选项
        /// </summary>
        public List<OptionInfo>? Options { get; set; }

        /// <summary>
        /// 显示
        /// </summary>
        public string? Show { get; set; }
    }
}
