/*
 * States a drive writes to Device.State; the tests expect Idle, NoReply and Disable.
 */
namespace ScadaBase.Common
{
    /// <summary>
    /// 设备状态
    /// </summary>
    public enum DeviceState
    {
        Idle,
        Normal,
        Success,
        NoReply,
        DataError,
        Disable,
        NoAcquire,
        Communication,
        CommunicationWithAutoReduceInterval,
        Fault,
        ResolveFault
    }
}
