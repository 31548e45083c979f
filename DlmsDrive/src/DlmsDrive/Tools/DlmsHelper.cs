/*
 * Builds the byte frames for a DLMS session over HDLC and interprets the replies. The meter and
 * client HDLC addresses live in static state that every frame builder reads. TargetAddr and
 * SourceAddr must be assigned first, because their setters are the only place the encoded address
 * bytes are filled. Request payloads are wrapped by LlcLayer and then by HdlcLayer.GetFrame, which
 * takes its control byte from HdlcLayer's shared sequence counters. GetAarqFrame resets those
 * counters through InitFrame, and later I-frames and RR frames advance them. Replies go through
 * CheckRecvValid and GetData, and GetDataDict flattens a returned data payload into a key-value
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DlmsDrive.Tools
{
    /// <summary>
    /// DLMS处理工具包
    /// </summary>
    public class DlmsHelper
    {
        /// <summary>
        /// Raw address values as assigned; the fields are static, so one address pair is shared by
        /// every caller.
        /// </summary>
        private static int targetAddr;
        private static int sourceAddr;
        /// <summary>
        /// Encoded forms of the addresses, passed to HdlcLayer by every builder and reply check.
        /// They stay null until the matching property is assigned.
        /// </summary>
        private static byte[] TargetAddrBytes;
        private static byte[] SourceAddrBytes;

        /// <summary>
        /// Returns a new array on each call, so a caller may alter it without affecting later
        /// calls.
        /// </summary>
        public static byte[] GetIec1107TransferCommand() 
        {
            return new byte[] { 0x2F, 0x3F, 0x21, 0x0D, 0x0A };
        }

        public static byte[] GetIec1107SwitchCommand() 
        {
            return new byte[] { 0x06, 0x32, 0x35, 0x32, 0x0D, 0x0A };
        }

        public static int TargetAddr
        {
            get
            {
                return targetAddr;
            }
            set
            {
                targetAddr = value;
                // Re-encodes on every assignment, so frames are never built with bytes left over
                // from an earlier address.
                TargetAddrBytes = GetHdlcAddress(targetAddr);
            }
        }

        public static int SourceAddr
        {
            get
            {
                return sourceAddr;
            }
            set
            {
                sourceAddr = value;
                SourceAddrBytes = GetHdlcAddress(sourceAddr);
            }
        }

        /// <summary>
        /// 从抄表机地址值获取HDLC地址
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static byte[] GetHdlcAddress(int value)
        {
            // Spreads the value over 1, 2 or 4 bytes in seven-bit groups, each shifted left by
            // one, so only the last byte has its low bit set. For example, 0x10 gives 21 and 0x100
            // gives 04 01. The four-byte form drops any bits above 0x0fffffff.
            if (value < 0x80)
                return ByteConvert.ToBytes((byte)((value << 1) | 0x01));
            else if (value < 0x4000)
                return ByteConvert.ToBytes((ushort)(((value & 0x3f80) << 2) | ((value & 0x007f) << 1) | 0x01));
            else
                return ByteConvert.ToBytes((uint)(((value & 0x0fe00000) << 4) |
                                                    ((value & 0x001fc000) << 3) |
                                                    ((value & 0x00003f80) << 2) |
                                                    ((value & 0x0000007f) << 1) | 0x01));
        }

        /// <summary>
        /// 获取snrm命令
        /// </summary>
        /// <returns></returns>
        public static byte[] GetSnrmFrame()
        {
            // Uses control byte 0x93 with no payload. GetFrame does not touch the sequence
            // counters, so this frame can be sent before InitFrame.
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, 0x93, null);
        }

        /// <summary>
        /// 判断返回的Ua是否有效
        /// </summary>
        /// <param name="controlByte"></param>
        /// <returns></returns>
        public static bool IsValidUa(byte controlByte) 
        {
            return controlByte == 0x73;
        }

        /// <summary>
        /// 获取aarq命令
        /// </summary>
        /// <param name="useLN"></param>
        /// <returns></returns>
        public static byte[] GetAarqFrame(bool useLN) 
        {
            // ret3 holds the innermost content, ret2 the fields before it, and ret1 the outer tag.
            // Each inner buffer is finished first and its length is then written into the
            // enclosing one.
            ByteBuffer ret1 = new ByteBuffer(), ret2 = new ByteBuffer(), ret3 = new ByteBuffer();
            ret1.AddValue(0x60);

            // The 0x09 counts the nine bytes that follow it; the last of those is 0x01 when useLN
            // is set and 0x02 otherwise.
            ret2.AddValue(0xa1);
            ret2.AddValue(0x09);
            ret2.AddValue(0x06);            
            ret2.AddValue(0x07); 
            ret2.AddValue(0x60); 
            ret2.AddValue(0x85); 
            ret2.AddValue(0x74); 
            ret2.AddValue(0x05); 
            ret2.AddValue(0x08);
            ret2.AddValue(0x01);
            ret2.AddValue((byte)(useLN ? 0x01 : 0x02));

            // The hard-coded 0x10 must equal 2 plus ret3's length: one byte for 0x04, one for the
            // length AddLength writes, and 14 for ret3. Changing ret3 means updating this byte.
            ret2.AddValue(0xbe);
            ret2.AddValue(0x10);
            ret2.AddValue(0x04);

            ret3.AddValue(0x01); 
            ret3.AddValue(0x00); 
            ret3.AddValue(0x00); 
            ret3.AddValue(0x00);
            ret3.AddValue(0x06); 
            ret3.AddValue(0x5f); 
            ret3.AddValue(0x1f); 
            ret3.AddValue(0x04); 
            ret3.AddValue(0x00);
            // Writes the low three bytes of num lowest first, each with its bits reversed, which
            // gives 20 1E 5D.
            uint num = 0x00ba7804;
            ret3.AddValue(ByteConvert.SwapBits((byte)(num & 0xff)));            
            ret3.AddValue(ByteConvert.SwapBits((byte)((num >> 8) & 0xff)));
            ret3.AddValue(ByteConvert.SwapBits((byte)((num >> 16) & 0xff)));
            // The closing two 0xff bytes bring ret3 to 14 bytes.
            ret3.AddValue(ByteConvert.ToBytes((ushort)0xffff));

            // ret3 is 14 bytes, so its length is the single byte 0x0E. ret2 then reaches 29 bytes
            // and ret1 31, both below 128, so every length here stays one byte.
            ret2.AddLength(ret3.Length);
            ret2.AddValue(ret3.ToBytes());
            ret1.AddLength(ret2.Length);
            ret1.AddValue(ret2.ToBytes());

            byte[] ret4 = LlcLayer.GetFrame(ret1.ToBytes());
            // InitFrame resets the shared send and receive counters and returns 0x10. This request
            // therefore restarts the numbering that later NextIFrame and NextRRFrame calls
            // continue from.
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, HdlcLayer.InitFrame(), ret4);
        }

        /// <summary>
        /// 判断返回的AARE是否有效
        /// </summary>
        /// <param name="controlByte"></param>
        /// <param name="userData"></param>
        /// <returns></returns>
        public static string IsValidAare(byte controlByte, byte[] userData) 
        {
            // Returns an empty string when the request is accepted and a readable reason
            // otherwise. Any first byte other than 0x61 is reported without parsing userData.
            if (controlByte != 0x61)
                return "not AARE";
            else    
                return IsAccepted(userData);
        }

        private static string IsAccepted(byte[] aareData) 
        {
            // Skips the two-byte outer tag and length, then walks elements laid out as tag,
            // one-byte length and content until it reaches tag 0xa2. If that tag is absent, the
            // walk runs past the array and throws.
            int index = 2;
            while (aareData[index] != 0xa2) 
            {
                int len = aareData[index + 1];
                index += len + 2;
            }

            // The result sits four bytes into the 0xa2 element. For example, a2 03 02 01 00 yields
            // 0, which returns the empty string at once.
            byte value = aareData[index + 4];
            string ret = "";
            if (value == 0)
                return ret;
            else if (value == 1)
                ret = "rejected-permanent";
            else if (value == 2)
                ret = "rejected-transient";

            // The search resumes at the 0xa2 element and moves past it, since its tag is not 0xa3.
            // A result other than 0, 1 or 2 leaves the text empty but still reaches the
            // diagnostic.
            while (aareData[index] != 0xa3)
            {
                int len = aareData[index + 1];
                index += len + 2;
            }

            // The diagnostic sits six bytes into the 0xa3 element. For example, a3 05 a1 03 02 01
            // 0d gives 13, so result 1 reads "rejected-permanent, authentication failure". Values
            // outside the listed cases add nothing.
            byte diagnostic = aareData[index + 6];
            switch (diagnostic)
            {
                case 0:
                    ret += ", none";
                    break;
                case 1:
                    ret += ", no reason given";
                    break;
                case 2:
                    ret += ", application context name not supported";
                    break;
                case 11:
                    ret += ", authentication mechanism name not recognized";
                    break;
                case 12:
                    ret += ", authentication mechanism name required";
                    break;
                case 13:
                    ret += ", authentication failure";
                    break;
                case 14:
                    ret += ", authentication required";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 获取DISC命令
        /// </summary>
        /// <returns></returns>
        public static byte[] GetDiscFrame()
        {
            // Uses control byte 0x53 with no payload and, like the SNRM frame, leaves the sequence
            // counters alone.
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, 0x53, null);
        }

        /// <summary>
        /// 获取读取sn表码命令
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public static byte[] GetReadSNFrame(ushort addr) 
        {
            // The address is written high byte first, after the fixed three-byte prefix.
            byte addrHigh = (byte)(addr >> 8), addrLow = (byte)(addr & 0xff);
            ByteBuffer ret = new ByteBuffer();
            ret.AddValue(0x05);
            ret.AddValue(0x01);
            ret.AddValue(0x02);
            ret.AddValue(addrHigh);
            ret.AddValue(addrLow);
            byte[] ret2 = LlcLayer.GetFrame(ret.ToBytes());

            // NextIFrame derives its value from the last reply, so GetData must have processed
            // that reply before this call.
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, HdlcLayer.NextIFrame(), ret2);
        }

        /// <summary>
        /// 获取写入sn命令
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="dataList"></param>
        /// <returns></returns>
        public static byte[] GetWriteSNFrame(ushort addr, List<byte[]> dataList) 
        {
            byte addrHigh = (byte)(addr >> 8), addrLow = (byte)(addr & 0xff);
            ByteBuffer ret = new ByteBuffer();
            ret.AddValue(0x06);
            ret.AddValue(0x01);
            ret.AddValue(0x02);
            ret.AddValue(addrHigh);
            ret.AddValue(addrLow);
            // The count is truncated to one byte, and each item is appended unchanged with no
            // separator or length. Any encoding an item needs must already be inside it.
            ret.AddValue((byte)dataList.Count);
            foreach (var item in dataList) 
            {
                ret.AddValue(item);
            }

            byte[] ret2 = LlcLayer.GetFrame(ret.ToBytes());
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, HdlcLayer.NextIFrame(), ret2);
        }
        
        /// <summary>
        /// 获取RR帧
        /// </summary>
        /// <returns></returns>
        public static byte[] GetRRFrame() 
        {
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, HdlcLayer.NextRRFrame(), null);
        }

        /// <summary>
        /// 获取请求LN的命令
        /// </summary>
        /// <param name="classId"></param>
        /// <param name="obis"></param>
        /// <returns></returns>
        public static byte[] GetRequestLNFrame(string classId, string obis)
        {
            // Defaults fill the groups a three-part code leaves out, so "1.8.0" becomes
            // 1.1.1.8.0.255. A code with any other number of parts keeps all six defaults.
            // byte.Parse throws on a part that is not a number from 0 to 255.
            byte groupA = 1, groupB = 1, groupC = 0, groupD = 0, groupE = 0, groupF = 0xff;
            string[] arrObis = obis.Split('.');
            if (arrObis.Length == 3)
            {
                groupC = byte.Parse(arrObis[0]);
                groupD = byte.Parse(arrObis[1]);
                groupE = byte.Parse(arrObis[2]);
            }
            else if (arrObis.Length == 6)
            {
                groupA = byte.Parse(arrObis[0]);
                groupB = byte.Parse(arrObis[1]);
                groupC = byte.Parse(arrObis[2]);
                groupD = byte.Parse(arrObis[3]);
                groupE = byte.Parse(arrObis[4]);
                groupF = byte.Parse(arrObis[5]);
            }

            ByteBuffer ret = new ByteBuffer();
            ret.AddValue(0xc0);
            ret.AddValue(0x01);
            ret.AddValue(0x81);
            ret.AddValue(0x00);
            // classId must also parse as a single byte, and it follows a fixed zero byte.
            ret.AddValue(byte.Parse(classId));
            ret.AddValue(groupA);
            ret.AddValue(groupB);
            ret.AddValue(groupC);
            ret.AddValue(groupD);
            ret.AddValue(groupE);
            ret.AddValue(groupF);
            // The attribute index is fixed at 2, with no access selection.
            ret.AddValue(0x02);
            ret.AddValue(0x00);
            byte[] ret2 = LlcLayer.GetFrame(ret.ToBytes());
            return HdlcLayer.GetFrame(TargetAddrBytes, SourceAddrBytes, HdlcLayer.NextIFrame(), ret2);
        }


        /// <summary>
        /// 检查返回报文是否有效
        /// </summary>
        /// <param name="recv"></param>
        /// <returns></returns>
        public static bool CheckRecvValid(byte[] recv) 
        {
            return HdlcLayer.CheckRecvValid(TargetAddrBytes, SourceAddrBytes, recv);
        }

        /// <summary>
        /// 获取报文数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="controlByte"></param>
        /// <param name="userData"></param>
        public static void GetData(byte[] data, bool cont, out byte controlByte, out byte[] userData) 
        {
            // Also stores the reply's HDLC control byte as HdlcLayer's receive state, which the
            // next NextIFrame or NextRRFrame call reads.
            HdlcLayer.GetData(TargetAddrBytes, SourceAddrBytes, data, cont, out controlByte, out userData);
        }

        /// <summary>
        /// 合并数据
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <returns></returns>
        public static byte[] MergeData(byte[] data1, byte[] data2) 
        {
            // Joins two received segments in order; neither argument may be null.
            byte[] data = new byte[data1.Length + data2.Length];
            Array.Copy(data1, 0, data, 0, data1.Length);
            Array.Copy(data2, 0, data, data1.Length, data2.Length);
            return data;
        }

        /// <summary>
        /// 解析数据报文，返回索引-值的字典
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetDataDict(byte[] data)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Parsing starts at index 3, or at 4 when the first byte is 0xc4, which skips the
            // leading bytes before the first type tag.
            int position = 3;
            if (data[0] == 0xc4)
                position = 4;
            ParseData(data, dict, "", ref position);
            return dict;
        }

        /// <summary>
        /// Reads one type tag at pointer, then its value, and leaves pointer just past that value.
        /// Arrays and structures recurse with dotted child indexes as keys. For example, a
        /// top-level array whose element 1 is a two-field structure yields "1.0" and "1.1", and a
        /// lone top-level value gets the empty key.
        /// </summary>
        private static void ParseData(byte[] data, Dictionary<string, string> dict, string parentKey, ref int pointer)
        {
            byte type = data[pointer++];
            if (type == 1)
            {//数组
                // Child counts are single bytes, and arrays and structures are handled
                // identically.
                int childCount = data[pointer++];
                for (int i = 0; i < childCount; i++)
                {
                    ParseData(data, dict, string.IsNullOrEmpty(parentKey) ? i.ToString() : parentKey + "." + i.ToString(), ref pointer);
                }
            }
            else if (type == 2)
            {//结构体
                int childCount = data[pointer++];
                for (int i = 0; i < childCount; i++)
                {
                    ParseData(data, dict, string.IsNullOrEmpty(parentKey) ? i.ToString() : parentKey + "." + i.ToString(), ref pointer);
                }
            }
            else if (type == 3)
            {//boolean
                byte value = data[pointer++];
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x05)
            {//int32
                // The int arithmetic wraps, so FF FF FF FF gives -1.
                int value = (data[pointer] << 24) + (data[pointer + 1] << 16) + (data[pointer + 2] << 8) + data[pointer + 3];
                pointer += 4;
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x06)
            {//uint32
                // The uint casts keep the result unsigned, so FF FF FF FF gives 4294967295.
                uint value = ((uint)data[pointer] << 24) + ((uint)data[pointer + 1] << 16) + ((uint)data[pointer + 2] << 8) + (uint)(data[pointer + 3]);
                pointer += 4;
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x09)
            {//无符号整数数组
                // Renders the bytes as space-separated decimals, so 07 E5 01 gives "7 229 1".
                int length = data[pointer++];
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < length; i++)
                {
                    if (i != 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append(((int)data[pointer]));
                    pointer++;
                }
                dict.Add(parentKey, sb.ToString());
            }
            else if (type == 0x0a)
            {//ASCII
                int length = data[pointer++];
                dict.Add(parentKey, Encoding.ASCII.GetString(data, pointer, length));
                pointer += length;
            }
            else if (type == 0x0f)
            {//byte
                // The sbyte cast makes 0xFF read as -1.
                sbyte value = (sbyte)data[pointer++];
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x10)
            {//int16
                // The shifted high byte is cast to short first, so FF FE gives -256 + 254 = -2.
                short value = (short)((short)(data[pointer] << 8) + (short)(data[pointer + 1]));
                pointer += 2;
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x11)
            {//ubyte
                byte value = data[pointer++];
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x12)
            {//uint16
                ushort value = (ushort)((ushort)(data[pointer] << 8) + (ushort)(data[pointer + 1]));
                pointer += 2;
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x14)
            {//long64
                // Reads eight bytes, most significant first.
                long value = ((long)data[pointer] << 56) +
                             ((long)data[pointer + 1] << 48) +
                             ((long)data[pointer + 2] << 40) +
                             ((long)data[pointer + 3] << 32) +
                             ((long)data[pointer + 4] << 24) +
                             ((long)data[pointer + 5] << 16) +
                             ((long)data[pointer + 6] << 8) +
                             ((long)data[pointer + 7]);
                pointer += 8;
                dict.Add(parentKey, value.ToString());
            }
            else if (type == 0x16)
            {//enum
                byte value = data[pointer++];
                dict.Add(parentKey, value.ToString());
            }
            else
                throw new Exception("未知类型：" + type.ToString());
        }
    }
}
