using ScadaBase.Interact;

namespace ScadaBase.Log
{
    /// <summary>
    /// 日志器，由宿主程序提供
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// 记录交互详情
        /// </summary>
        void Detail(string name, AcquireAction action, DataFlowDir dir, bool success, string content);

        /// <summary>
        /// 记录存储日志
        /// </summary>
        void StoreLog(string name, bool success, string content);
    }
}
