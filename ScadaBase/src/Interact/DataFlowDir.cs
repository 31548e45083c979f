/*
 * Direction tag passed to ILogger.Detail for each logged interaction.
 */
namespace ScadaBase.Interact
{
    /// <summary>
    /// 数据流向
    /// </summary>
    public enum DataFlowDir
    {
        Init,
        Send,
        Recv,
        Hand,
        Receive,
        Response
    }
}
