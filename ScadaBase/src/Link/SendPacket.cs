/*
 * Carries one outgoing frame with its sender name, action, data, scheduled send time and wait
 * time. Packets are ordered by send time, so an earlier-dated packet compares first.
 */
using ScadaBase.Interact;
using System;

namespace ScadaBase.Link
{
    /// <summary>
    /// 发送数据包
    /// </summary>
    public class SendPacket : IComparable
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public SendPacket(string sender, AcquireAction action, LinkData data, long sendTime, long waitTime = 0)
        {
            Sender = sender;
            Action = action;
            Data = data;
            SendTime = sendTime;
            WaitTime = waitTime;
        }


        /// <summary>
        /// 发送者
        /// </summary>
        public string Sender { get; set; }

        /// <summary>
        /// 动作
        /// </summary>
        public AcquireAction Action { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public LinkData Data { get; set; }

        /// <summary>
        /// 发送时间
        /// </summary>
        public long SendTime { get; set; }

        /// <summary>
        /// 等待时间
        /// </summary>
        public long WaitTime { get; set; }


        /// <summary>
        /// 比较
        /// </summary>
        public int CompareTo(object? obj)
        {
            // A null or non-packet argument compares as equal.
            if (obj is not SendPacket packet)
            {
                return 0;
            }
            // The long difference is reduced to its sign rather than cast to int, which could
            // overflow; for example, 5,000 minus 12,000 gives -7,000 and returns -1.
            long t = SendTime - packet.SendTime;
            if (t > 0)
            {
                return 1;
            }
            else if (t < 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
