// 替身：代替一台 DLMS/COSEM 电表（HDLC 链路），只应答 DlmsDrive 发送的请求：
// IEC 1107 请求回应标识，SNRM 和 DISC 回 UA，AARQ 回接受的 AARE，
// 短名读请求回读响应，逻辑名获取请求回获取响应；表内没有的寄存器回不带值的应答。
using DlmsDrive.Tools;
using System.Text;

namespace DeviceStubs
{
    /// <summary>
    /// DLMS电表替身
    /// </summary>
    public class DlmsMeterLink : DeviceLinkBase
    {
        /// <summary>
        /// 寄存器，键为短名地址（十六进制，如0100）或OBIS（如1.0.1.8.0.255）
        /// </summary>
        public Dictionary<string, string> Registers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 应答请求
        /// </summary>
        protected override List<byte[]> Answer(byte[] request)
        {
            List<byte[]> replies = new List<byte[]>();
            if (request.Length > 0 && request[0] == '/')
            {
                replies.Add(Encoding.ASCII.GetBytes("/STB5DLMSMETER\r\n"));
            }
            // Neither the header check nor the frame check sequence of a request is verified here,
            // unlike an HDLC station, which discards a frame whose check sequence is wrong.
            if (request.Length < 9 || request[0] != 0x7E || request[1] != 0xA0)
            {
                return replies;
            }

            // 地址以最低位为1的字节结束：目的地址（电表），源地址（客户端）
            int pos = 3;
            int destStart = pos;
            while ((request[pos] & 0x01) == 0) pos++;
            byte[] dest = request[destStart..(pos + 1)];
            int srcStart = ++pos;
            while ((request[pos] & 0x01) == 0) pos++;
            byte[] src = request[srcStart..(pos + 1)];
            byte control = request[++pos];

            if (control == 0x93 || control == 0x53)
            {
                // SNRM 或 DISC
                replies.Add(HdlcLayer.GetFrame(src, dest, 0x73, null!));
            }
            else if ((control & 0x01) == 0)
            {
                // I帧：控制字节之后是2字节头校验和3字节LLC头
                byte[] apdu = request[(pos + 6)..(request.Length - 3)];
                int ns = (control >> 1) & 0x07, nr = (control >> 5) & 0x07;
                byte replyControl = (byte)((((ns + 1) & 0x07) << 5) | 0x10 | (nr << 1));
                byte[] llc = { 0xE6, 0xE7, 0x00 };
                replies.Add(HdlcLayer.GetFrame(src, dest, replyControl, llc.Concat(Respond(apdu)).ToArray()));
            }
            return replies;
        }

        /// <summary>
        /// 应答APDU
        /// </summary>
        private byte[] Respond(byte[] apdu)
        {
            if (apdu[0] == 0x60)
            {
                // AARE：应用上下文名沿用请求，结果为接受
                byte[] body = apdu[2..13].Concat(new byte[]
                {
                    0xA2, 0x03, 0x02, 0x01, 0x00,
                    0xA3, 0x05, 0xA1, 0x03, 0x02, 0x01, 0x00,
                    0xBE, 0x10, 0x04, 0x0E, 0x08, 0x00, 0x06, 0x5F, 0x1F, 0x04, 0x00, 0x00, 0x10, 0x14, 0x00, 0xEF, 0x00, 0x07
                }).ToArray();
                return new byte[] { 0x61, (byte)body.Length }.Concat(body).ToArray();
            }
            if (apdu[0] == 0x05)
            {
                // 读请求：数量、变量访问类型（2为短名）、短名地址
                string key = ((apdu[3] << 8) | apdu[4]).ToString("X4");
                return new byte[] { 0x0C, 0x01 }.Concat(Value(key)).ToArray();
            }
            if (apdu[0] == 0xC0 && apdu[1] == 0x01)
            {
                // 获取请求：调用标识、类标识(2)、OBIS(6)、属性(1)、访问选择标志(1)
                string key = string.Join(".", apdu[5..11]);
                if (apdu[12] != 0x00)
                {
                    throw new NotSupportedException("access selection");
                }
                return new byte[] { 0xC4, 0x01, apdu[2] }.Concat(Value(key)).ToArray();
            }
            throw new NotSupportedException("APDU " + apdu[0].ToString("X2"));
        }

        /// <summary>
        /// 数据或数据访问结果（对象未定义）
        /// </summary>
        private byte[] Value(string key)
        {
            if (!Registers.TryGetValue(key, out string? value))
            {
                return new byte[] { 0x01, 0x04 };
            }
            if (int.TryParse(value, out int number))
            {
                byte[] bytes = BitConverter.GetBytes(number).Reverse().ToArray();
                return new byte[] { 0x00, 0x05 }.Concat(bytes).ToArray();
            }
            byte[] text = Encoding.ASCII.GetBytes(value);
            return new byte[] { 0x00, 0x0A, (byte)text.Length }.Concat(text).ToArray();
        }
    }
}
