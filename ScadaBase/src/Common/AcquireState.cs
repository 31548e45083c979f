/*
 * States of a drive's acquisition cycle, held in CurrentAcquireState and compared by the drive
 * bases.
 */
namespace ScadaBase.Common
{
    /// <summary>
    /// 采集状态
    /// </summary>
    public enum AcquireState
    {
        Start,
        Connected,
        NormalWait,
        ReconnectWait,
        TranferPortSwitch,
        walt9600,
        Connectting,
        Initiate,
        GetSet
    }
}
