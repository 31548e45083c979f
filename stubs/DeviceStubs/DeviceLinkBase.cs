// 替身：设备替身的公共部分，代替串口或TCP链路另一端的设备，收到发送的数据后在另一线程上稍后应答。
using ScadaBase.Link;

namespace DeviceStubs
{
    /// <summary>
    /// 设备替身链路基类
    /// </summary>
    public abstract class DeviceLinkBase : LinkBase
    {
        /// <summary>
        /// 打开链路
        /// </summary>
        public override void Open()
        {
            IsReady = true;
        }

        /// <summary>
        /// 关闭链路
        /// </summary>
        public override void Close()
        {
            IsReady = false;
        }

        /// <summary>
        /// 发送数据，设备在几毫秒后逐帧应答
        /// </summary>
        public override bool InnerSend(LinkData data)
        {
            List<byte[]> replies = Answer(data.BytesData ?? new byte[0]);
            Task.Run(async () =>
            {
                foreach (byte[] reply in replies)
                {
                    await Task.Delay(5);
                    Receive(reply);
                }
            });
            return true;
        }

        /// <summary>
        /// 把数据交给接收回调，如同从链路上收到
        /// </summary>
        public void Receive(byte[] data)
        {
            foreach (var handler in DataReceivedHandlers)
            {
                handler(new LinkData(data));
            }
        }

        /// <summary>
        /// 设备对收到数据的应答帧
        /// </summary>
        protected abstract List<byte[]> Answer(byte[] request);
    }
}
