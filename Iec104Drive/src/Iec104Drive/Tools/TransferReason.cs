namespace Iec104Drive.Tools
{
    /// <summary>
    /// 传送原因
    /// </summary>
    public enum TransferReason : byte
    {
        /// <summary>
        /// 激活
        /// </summary>
        Active = 6
    }
}
