namespace ScadaBase.Secure
{
    /// <summary>
    /// 验证信息
    /// </summary>
    public class VerifyInfo
    {
        /// <summary>
        /// 验证状态
        /// </summary>
        public VerifyState State { get; set; } = VerifyState.Unknown;
        /// <summary>
        /// 机器码
        /// </summary>
        public string MachineCode { get; set; } = "";
        /// <summary>
        /// 截至日期
        /// </summary>
        public string Deadline { get; set; } = "";
        /// <summary>
        /// 应用
        /// </summary>
        public string Apps { get; set; } = "";
        /// <summary>
        /// 剩余试用时间（分钟）
        /// </summary>
        public int EvaluateRemain { get; set; }
    }
}
