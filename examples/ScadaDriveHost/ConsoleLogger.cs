/*
 * Writes each log call as one indented console line tagged with the name in brackets. A failure
 * marker is inserted only when success is false, so successful entries carry none.
 */
using ScadaBase.Interact;
using ScadaBase.Log;

namespace ScadaDriveHost
{
    /// <summary>
    /// 控制台日志器
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>
        /// 记录交互详情
        /// </summary>
        public void Detail(string name, AcquireAction action, DataFlowDir dir, bool success, string content)
        {
            // action and dir print as enum member names, for example "  [d] Acquire Send …".
            Console.WriteLine($"  [{name}] {action} {dir} {(success ? "" : "失败 ")}{content}");
        }

        /// <summary>
        /// 记录存储日志
        /// </summary>
        public void StoreLog(string name, bool success, string content)
        {
            Console.WriteLine($"  [{name}] {(success ? "" : "失败 ")}{content}");
        }
    }
}
