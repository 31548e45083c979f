/*
 * Outcome reported through a control call's response callback.
 */
namespace ScadaBase.Interact
{
    /// <summary>
    /// 控制结果
    /// </summary>
    public enum ControlResult
    {
        Success,
        Timeout,
        Invalid,
        Unable,
        RecvFail,
        IllegalData
    }
}
