// 替身：代替一台 IEC 60870-5-104 子站，只应答 Iec104Drive 发送的帧：
// STARTDT 激活回确认，总召唤回激活确认、所持浮点对象（原因20）和激活终止，
// 设点命令保存其值并回激活确认。
using Iec104Drive.Tools;

namespace DeviceStubs
{
    /// <summary>
    /// IEC 104子站替身
    /// </summary>
    public class Iec104StationLink : DeviceLinkBase
    {
        /// <summary>
        /// 公共地址
        /// </summary>
        public ushort SlaveAddr { get; set; } = 1;

        /// <summary>
        /// 浮点对象，键为信息对象地址
        /// </summary>
        public Dictionary<int, float> Values { get; } = new Dictionary<int, float>();

        /// <summary>
        /// 发送序号
        /// </summary>
        private ushort SendNo;

        /// <summary>
        /// 接收序号
        /// </summary>
        private ushort RecvNo;

        /// <summary>
        /// 应答请求
        /// </summary>
        protected override List<byte[]> Answer(byte[] request)
        {
            List<byte[]> replies = new List<byte[]>();
            if (request.Length < 6 || request[0] != 0x68)
            {
                return replies;
            }
            // Of the U-frames, only STARTDT activation gets an answer here; TESTFR and STOPDT
            // activation get no reply, whereas a 104 station confirms both.
            if (request[2] == (byte)CommandType.START)
            {
                replies.Add(new byte[] { 0x68, 0x04, 0x0B, 0x00, 0x00, 0x00 });
            }
            else if ((request[2] & 0x01) == 0 && request.Length >= 12)
            {
                RecvNo += 2;
                byte type = request[6];
                if (type == (byte)TypeIdentity.Summon)
                {
                    replies.Add(Frame(TypeIdentity.Summon, 1, 7, request[12..]));
                    foreach (var item in Values)
                    {
                        byte[] data = Iec104Helper.FromAddr3(item.Key).Concat(Iec104Helper.GetData(item.Value.ToString(), (TypeIdentity)13, false)).ToArray();
                        replies.Add(Frame((TypeIdentity)13, 1, 20, data));
                    }
                    replies.Add(Frame(TypeIdentity.Summon, 1, 10, request[12..]));
                }
                else if (type == (byte)TypeIdentity.ControlFloatValue)
                {
                    Values[Iec104Helper.ToAddr3(request, 12)] = BitConverter.ToSingle(request, 15);
                    replies.Add(Frame(TypeIdentity.ControlFloatValue, 1, 7, request[12..]));
                }
            }
            return replies;
        }

        /// <summary>
        /// 组装I帧
        /// </summary>
        private byte[] Frame(TypeIdentity type, byte num, byte reason, byte[] data)
        {
            return Iec104Helper.GetFrameI(ref SendNo, RecvNo, Iec104Helper.GetAsdu(SlaveAddr, type, false, num, (TransferReason)reason, data));
        }
    }
}
