/*
 * Keeps only the content text of detail and store log calls, dropping name, action, direction and
 * success, so tests assert on messages alone.
 */
using ScadaBase.Interact;
using ScadaBase.Log;

namespace Scada.Tests
{
    /// <summary>
    /// 测试日志器：记录每条日志的内容
    /// </summary>
    public class TestLogger : ILogger
    {
        public List<string> Lines { get; } = new List<string>();

        public void Detail(string name, AcquireAction action, DataFlowDir dir, bool success, string content) => Lines.Add(content);

        public void StoreLog(string name, bool success, string content) => Lines.Add(content);
    }
}
