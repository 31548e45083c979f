/*
 * Lets tests see exactly what the drives under test send and drive their receive and reconnect
 * paths directly from the test thread.
 */
using ScadaBase.Link;

namespace Scada.Tests
{
    /// <summary>
    /// 测试链路：记录发送的数据和每次打开时的配置，可注入接收的数据
    /// </summary>
    public class TestLink : LinkBase
    {
        public List<byte[]> Sent { get; } = new List<byte[]>();

        public List<string> Opened { get; } = new List<string>();

        public override void Open()
        {
            Opened.Add(Config?.Name ?? "");
        }

        public override void Close()
        {
        }

        public override bool InnerSend(LinkData data)
        {
            // A frame without bytes is recorded as an empty array so Sent never holds null; the
            // send always reports success.
            Sent.Add(data.BytesData ?? new byte[0]);
            return true;
        }

        public void Reconnect()
        {
            foreach (var callback in ReconnectCallbacks)
            {
                callback();
            }
        }

        public void Receive(params byte[] data)
        {
            foreach (var handler in DataReceivedHandlers)
            {
                // Each registered handler runs in turn before Receive returns.
                handler(new LinkData(data));
            }
        }
    }
}
