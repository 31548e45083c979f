/*
 * Action kinds passed to ILogger.Detail to label a logged interaction.
 */
namespace ScadaBase.Interact
{
    /// <summary>
    /// 采集动作
    /// </summary>
    public enum AcquireAction
    {
        NON,
        ACQ,
        CTL,
        UPD,
        Acquire,
        SendCommand,
        ControlCommand
    }
}
