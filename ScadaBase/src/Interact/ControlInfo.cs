using System;

namespace ScadaBase.Interact
{
    /// <summary>
    /// 控制信息
    /// </summary>
    public class ControlInfo
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ControlInfo(int factorIndex, string value, Action<ControlResult> response)
        {
            // The Response callback is kept so the result can be reported later, after a reply or
            // a timeout.
            FactorIndex = factorIndex;
            Value = value;
            Response = response;
        }


        /// <summary>
        /// 因子序号
        /// </summary>
        public int FactorIndex { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// 响应
        /// </summary>
        public Action<ControlResult> Response { get; set; }
    }
}
