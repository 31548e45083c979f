/*
 * Converts PLC message bytes to display strings and back. A channel type string selects the data
 * kind and, for multi-byte kinds, the byte order on the wire. BytesToValue reads from a position
 * in a received buffer through the To* readers. ValueToBytes parses text and encodes it through
 * the GetBytes overloads, and each order's writer is the inverse of its reader. The same file
 * holds small holders: one pairs a factor with an index, one derives a factor's address length
 * from its settings, and one groups indexes with a command. Validator checks written text against
 * a channel type's range before encoding.
 */
using ScadaBase.Tools.Code;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ScadaBase.Tools.PLC
{
    /// <summary>
    /// 类型转换的静态类
    /// </summary>
    public static class ByteNumberConvert
    {
        // 0..9 A..Z数组 共36位
        private static string OrderString = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// 报文字节转换成字符值
        /// </summary>
        /// <param name="channelType">通道类型</param>
        /// <param name="recv">报文</param>
        /// <param name="byteStart">起始字节</param>
        /// <param name="bitPos">起始位</param>
        /// <returns>转换后的字符值</returns>
        public static string BytesToValue(string channelType, byte[] recv, int byteStart, int bitPos)
        {
            // A channel type that matches no case leaves the empty string, unless it starts with
            // "ASCII" and is handled below the switch.
            string result = "";
            switch (channelType)
            {
                case "Unsigned10":
                case "Unsigned01":
                    result = ToUInt16(recv, byteStart, channelType).ToString();
                    break;
                case "Signed10":
                case "Signed01":
                    result = ToInt16(recv, byteStart, channelType).ToString();
                    break;
                case "INT0123":
                case "INT1032":
                case "INT2301":
                case "INT3210":
                    result = ToInt32(recv, byteStart, channelType).ToString();
                    break;
                case "FLOAT0123":
                case "FLOAT1032":
                case "FLOAT2301":
                case "FLOAT3210":
                    result = ToSingle(recv, byteStart, channelType).ToString();
                    break;
                case "DOUBLE01234567":
                case "DOUBLE67452301":
                case "DOUBLE10325476":
                case "DOUBLE76543210":
                    result = ToDouble(recv, byteStart, channelType).ToString();
                    break;
                case "BYTE":
                    // BYTE is the unsigned value of one byte, 0 to 255.
                    result = recv[byteStart].ToString();
                    break;
                case "BCD8":
                    // BCD8, BCD16 and BCD32 pass byte counts of 1, 2 and 4 to
                    // ConvertCode.HexToDec.
                    result = ConvertCode.HexToDec(recv, byteStart, 1).ToString();
                    break;
                case "BCD16":
                    result = ConvertCode.HexToDec(recv, byteStart, 2).ToString();
                    break;
                case "BCD32":
                    result = ConvertCode.HexToDec(recv, byteStart, 4).ToString();
                    break;
                case "BIT":
                    // Bits are numbered from the most significant end. Positions 0 to 7 select
                    // within the first byte, so bitPos 0 tests 0x80. Positions 8 to 15 select
                    // within the next byte, so bitPos 9 shifts that byte right by 6.
                    if (bitPos < 8)
                    {
                        result = (((recv[byteStart] >> (7 - bitPos)) & 1) != 0) ? "1" : "0";
                    }
                    else
                    {
                        result = (((recv[byteStart + 1] >> (15 - bitPos)) & 1) != 0) ? "1" : "0";
                    }
                    break;
                case "CONT":
                    // CONT renders two bytes as four uppercase hex digits, so 0x0A, 0xFF gives
                    // "0AFF". That is the shape Validator.IsWordNumber accepts.
                    result = recv[byteStart].ToString("X2") + recv[byteStart + 1].ToString("X2");
                    break;
            }
            // ASCII07654321
            if (channelType.StartsWith("ASCII")) {
                // The characters after "ASCII" place the wire bytes: wire byte i goes to the text
                // position given by OrderString's index of order character i. With "ASCII10", wire
                // bytes 'B','A' become the text "AB".
                string order = channelType.Substring(5);
                byte[] bytes = new byte[order.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    int index = OrderString.IndexOf(order[i]);
                    bytes[index] = recv[byteStart + i];
                }
                List<byte> bIntList = new List<byte>(bytes);
                // Bytes outside printable ASCII 32 to 126, zero padding included, are dropped.
                // Walking backwards keeps RemoveAt from shifting items that are still to be
                // checked.
                for (int i = bIntList.Count - 1; i >= 0; i--)
                {
                    if (bIntList[i] < 32 || bIntList[i] > 126)
                    {
                        bIntList.RemoveAt(i);
                    }
                }
                result = Encoding.ASCII.GetString(bIntList.ToArray());
            }
            return result;
        }

        /// <summary>
        /// 转换成报文字节
        /// </summary>
        /// <param name="channelType">通道类型</param>
        /// <param name="value">字符值</param>
        /// <returns>报文</returns>
        public static byte[] ValueToBytes(string channelType, string value)
        {
            // This stays null for a channel type that matches no case and does not start with
            // "ASCII".
            byte[] bytes = null;
            switch (channelType)
            {
                case "Unsigned10":
                case "Unsigned01":
                    try
                    {
                        bytes = GetBytes(ushort.Parse(value), channelType);
                    }
                    catch
                    {
                        // Any parse failure, whether bad text or out of range, falls back to a
                        // zero-filled array of the type's width. The same pattern holds for every
                        // numeric case below.
                        bytes = new byte[2];
                    }
                    break;
                case "Signed10":
                case "Signed01":
                    try
                    {
                        bytes = GetBytes(short.Parse(value), channelType);
                    }
                    catch
                    {
                        bytes = new byte[2];
                    }
                    break;
                case "INT0123":
                case "INT1032":
                case "INT2301":
                case "INT3210":
                    try
                    {
                        bytes = GetBytes(int.Parse(value), channelType);
                    }
                    catch
                    {
                        bytes = new byte[4]; 
                    }
                    break;
                case "FLOAT0123":
                case "FLOAT1032":
                case "FLOAT2301":
                case "FLOAT3210":
                    try
                    {
                        bytes = GetBytes(float.Parse(value), channelType);
                    }
                    catch
                    {
                        bytes = new byte[4];
                    }
                    break;
                case "DOUBLE01234567":
                case "DOUBLE67452301":
                case "DOUBLE10325476":
                case "DOUBLE76543210":
                    try
                    {
                        bytes = GetBytes(double.Parse(value), channelType);
                    }
                    catch
                    {
                        bytes = new byte[8];
                    }
                    break;
                case "BYTE":
                    try
                    {
                        bytes = new byte[1] { Convert.ToByte(value) };
                    }
                    catch
                    {
                        bytes = new byte[1];
                    }
                    break;
                case "BCD8":
                    try
                    {
                        bytes = ConvertCode.DecToHex(int.Parse(value), 1);
                    }
                    catch
                    {
                        bytes = new byte[1];
                    }
                    break;
                case "BCD16":
                    try
                    {
                        bytes = ConvertCode.DecToHex(int.Parse(value), 2);
                    }
                    catch
                    {
                        bytes = new byte[2];
                    }
                    break;
                case "BCD32":
                    try
                    {
                        bytes = ConvertCode.DecToHex(int.Parse(value), 4);
                    }
                    catch
                    {
                        bytes = new byte[4];
                    }
                    break;
                case "BIT":
                    // Only the exact text "1" gives 1; anything else writes 0. The single byte
                    // holds 0 or 1, not a bit mask at a position.
                    bytes = new byte[1] { value == "1" ? (byte)1 : (byte)0 };
                    break;
                case "CONT":
                    // CONT text goes to ConvertCode.StringToByteArray without a try, so whatever
                    // that call throws propagates to the caller.
                    bytes = ConvertCode.StringToByteArray(value);
                    break;
            }
            // ASCII07654321
            if (channelType.StartsWith("ASCII"))
            {
                // The reverse of BytesToValue: wire byte i takes the character at the position
                // its order character names. Shorter text is padded with zero bytes, which
                // BytesToValue drops; longer text does not fit and returns null.
                string order = channelType.Substring(5);
                byte[] text = Encoding.ASCII.GetBytes(value);
                if (text.Length <= order.Length)
                {
                    bytes = new byte[order.Length];
                    for (int i = 0; i < order.Length; i++)
                    {
                        int index = OrderString.IndexOf(order[i]);
                        bytes[i] = index < text.Length ? text[index] : (byte)0;
                    }
                }
            }
            return bytes;
        }

        /// <summary>
        /// 转换成int16
        /// </summary>
        /// <param name="data">报文数据</param>
        /// <param name="start">起始字节</param>
        /// <param name="channelType">通道类型</param>
        /// <returns>转换后字符值</returns>
        public static ushort ToUInt16(byte[] data, int start, string channelType)
        {
            // Both bytes are read before the switch, so a buffer shorter than start + 2 throws
            // even for an unknown type. Unsigned10 takes the first byte as high, Unsigned01 as
            // low: bytes 0x01, 0x02 give 258 and 513.
            byte v1 = data[start];
            byte v2 = data[start + 1];
            switch (channelType)
            {
                case "Unsigned10":
                    return (ushort)((v1 << 8) + v2);
                case "Unsigned01":
                    return (ushort)((v2 << 8) + v1);
                default: return 0;
            }
        }

        /// <summary>
        /// 转换成int16
        /// </summary>
        /// <param name="data">报文数据</param>
        /// <param name="start">起始字节</param>
        /// <param name="channelType">通道类型</param>
        /// <returns>转换后字符值</returns>
        public static short ToInt16(byte[] data, int start, string channelType)
        {
            byte v1 = data[start];
            byte v2 = data[start + 1];
            switch (channelType)
            {
                case "Signed10":
                    // The sum is computed as an int, and the cast keeps the low 16 bits as two's
                    // complement, so 0xFF, 0xFE under Signed10 gives -2.
                    return (short)((v1 << 8) + v2);
                case "Signed01":
                    return (short)((v2 << 8) + v1);
                default: return 0;
            }
        }

        /// <summary>
        /// 转换成int32
        /// </summary>
        /// <param name="data">报文数据</param>
        /// <param name="start">起始字节</param>
        /// <param name="channelType">通道类型</param>
        /// <returns>转换后字符值</returns>
        public static int ToInt32(byte[] data, int start, string channelType)
        {
            byte v1 = data[start];
            byte v2 = data[start + 1];
            byte v3 = data[start + 2];
            byte v4 = data[start + 3];
            switch (channelType)
            {
                case "INT0123":
                    // BitConverter uses host byte order; on a little-endian host array element 0
                    // is least significant. INT0123 makes the first wire byte most significant, so
                    // 00 00 01 02 gives 258, and INT3210 makes it least significant. INT1032 keeps
                    // the two 16-bit words in order but swaps the bytes inside each. INT2301 swaps
                    // the words and keeps each word big-endian.
                    return BitConverter.ToInt32(new byte[4] { v4, v3, v2, v1 }, 0);
                case "INT1032":
                    return BitConverter.ToInt32(new byte[4] { v3, v4, v1, v2 }, 0);
                case "INT2301":
                    return BitConverter.ToInt32(new byte[4] { v2, v1, v4, v3 }, 0);
                case "INT3210":
                    return BitConverter.ToInt32(new byte[4] { v1, v2, v3, v4 }, 0);
                default: return 0;
            }
        }

        /// <summary>
        /// 转换成float
        /// </summary>
        /// <param name="data">报文数据</param>
        /// <param name="start">起始字节</param>
        /// <param name="channelType">通道类型</param>
        /// <returns>转换后字符值</returns>
        public static float ToSingle(byte[] data, int start, string channelType)
        {
            byte v1 = data[start];
            byte v2 = data[start + 1];
            byte v3 = data[start + 2];
            byte v4 = data[start + 3];
            switch (channelType)
            {
                case "FLOAT0123":
                    // The same four byte layouts as ToInt32, with the bits reinterpreted as an
                    // IEEE 754 single.
                    return BitConverter.ToSingle(new byte[4] { v4, v3, v2, v1 }, 0);
                case "FLOAT1032":
                    return BitConverter.ToSingle(new byte[4] { v3, v4, v1, v2 }, 0);
                case "FLOAT2301":
                    return BitConverter.ToSingle(new byte[4] { v2, v1, v4, v3 }, 0);
                case "FLOAT3210":
                    return BitConverter.ToSingle(new byte[4] { v1, v2, v3, v4 }, 0);
                default: return 0;
            }
        }

        /// <summary>
        /// 转换成double
        /// </summary>
        /// <param name="data">报文数据</param>
        /// <param name="start">起始字节</param>
        /// <param name="channelType">通道类型</param>
        /// <returns>转换后字符值</returns>
        public static double ToDouble(byte[] data, int start, string channelType)
        {
            byte v1 = data[start];
            byte v2 = data[start + 1];
            byte v3 = data[start + 2];
            byte v4 = data[start + 3];
            byte v5 = data[start + 4];
            byte v6 = data[start + 5];
            byte v7 = data[start + 6];
            byte v8 = data[start + 7];
            switch (channelType)
            {
                case "DOUBLE01234567":
                    // On a little-endian host, DOUBLE01234567 makes the first wire byte most
                    // significant and DOUBLE76543210 makes it least. DOUBLE10325476 keeps the byte
                    // pairs in order but swaps each pair. DOUBLE67452301 reverses the order of the
                    // pairs and keeps each pair big-endian.
                    return BitConverter.ToDouble(new byte[8] { v8, v7, v6, v5, v4, v3, v2, v1 }, 0);
                case "DOUBLE67452301":
                    return BitConverter.ToDouble(new byte[8] { v2, v1, v4, v3, v6, v5, v8, v7 }, 0);
                case "DOUBLE10325476":
                    return BitConverter.ToDouble(new byte[8] { v7, v8, v5, v6, v3, v4, v1, v2 }, 0);
                case "DOUBLE76543210":
                    return BitConverter.ToDouble(new byte[8] { v1, v2, v3, v4, v5, v6, v7, v8 }, 0);
                default: return 0;
            }
        }

        #region GetBytes
        /// <summary>
        /// Mirrors ToUInt16: 258 gives 01 02 under Unsigned10 and 02 01 under Unsigned01. An
        /// unknown type leaves two zero bytes.
        /// </summary>
        public static byte[] GetBytes(ushort value, string channelType)
        {
            byte[] bytes = new byte[2];
            switch(channelType)
            {
                case "Unsigned10":
                    bytes[0] = (byte)((value >> 8) & 0xFF);
                    bytes[1] = (byte)((value >> 0) & 0xFF);
                    break;
                case "Unsigned01":
                    bytes[1] = (byte)((value >> 8) & 0xFF);
                    bytes[0] = (byte)((value >> 0) & 0xFF);
                    break;
            }
            return bytes;
        }

        public static byte[] GetBytes(short value, string channelType)
        {
            byte[] bytes = new byte[2];
            switch (channelType)
            {
                case "Signed10":
                    // The shift promotes to int, and masking with 0xFF keeps just one byte, so -2
                    // gives FF FE under Signed10.
                    bytes[0] = (byte)((value >> 8) & 0xFF);
                    bytes[1] = (byte)((value >> 0) & 0xFF);
                    break;
                case "Signed01":
                    bytes[1] = (byte)((value >> 8) & 0xFF);
                    bytes[0] = (byte)((value >> 0) & 0xFF);
                    break;
            }
            return bytes;
        }

        public static byte[] GetBytes(int value, string channelType)
        {
            // GetBytes returns host order, and each case reorders it so the matching ToInt32 case
            // restores the value. INT1032 writes temp 2,3,0,1, which ToInt32's v3,v4,v1,v2 picks
            // back out as temp 0,1,2,3.
            byte[] temp= BitConverter.GetBytes(value);
            switch (channelType)
            {
                case "INT0123":
                    return new byte[4] { temp[3], temp[2], temp[1], temp[0] };
                case "INT1032":
                    return new byte[4] { temp[2], temp[3], temp[0], temp[1] };
                case "INT2301":
                    return new byte[4] { temp[1], temp[0], temp[3], temp[2] };
                case "INT3210":
                    return new byte[4] { temp[0], temp[1], temp[2], temp[3] };
                default: return new byte[4];
            }
        }

        public static byte[] GetBytes(float value, string channelType)
        {
            // The same permutations as the int overload, applied to the single's bytes, so each
            // FLOAT order round-trips through ToSingle.
            byte[] temp = BitConverter.GetBytes(value);
            switch (channelType)
            {
                case "FLOAT0123":
                    return new byte[4] { temp[3], temp[2], temp[1], temp[0] };
                case "FLOAT1032":
                    return new byte[4] { temp[2], temp[3], temp[0], temp[1] };
                case "FLOAT2301":
                    return new byte[4] { temp[1], temp[0], temp[3], temp[2] };
                case "FLOAT3210":
                    return new byte[4] { temp[0], temp[1], temp[2], temp[3] };
                default: return new byte[4];
            }
        }

        public static byte[] GetBytes(double value, string channelType)
        {
            byte[] temp = BitConverter.GetBytes(value);
            switch (channelType)
            {
                case "DOUBLE01234567":
                    return new byte[8] { temp[7], temp[6], temp[5], temp[4], temp[3],temp[2],temp[1],temp[0] };
                case "DOUBLE67452301":
                    return new byte[8] { temp[1], temp[0], temp[3], temp[2], temp[5],temp[4],temp[7],temp[6] };
                case "DOUBLE10325476":
                    return new byte[8] { temp[6], temp[7], temp[4], temp[5], temp[2],temp[3],temp[0],temp[1] };
                case "DOUBLE76543210":
                    return new byte[8] { temp[0], temp[1], temp[2], temp[3], temp[4],temp[5],temp[6],temp[7] };
                default: return new byte[8];
            }
        }
        #endregion
    }

    /// <summary>
    /// 变量和索引的关系
    /// </summary>
    public class IndexFactor
    {
        /// <summary>
        /// 变量和索引的关系
        /// </summary>
        /// <param name="index">索引</param>
        /// <param name="factor">变量</param>
        public IndexFactor(int index, ScadaBase.AcquireDev.Factor factor)
        {
            Index = index;
            Factor = factor;
        }
        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 变量
        /// </summary>
        public ScadaBase.AcquireDev.Factor Factor { get; set; }
    }

    /// <summary>
    /// PLC规则变量
    /// </summary>
    public class PlcFactorConfig
    {
        /// <summary>
        /// PLC规则变量
        /// </summary>
        /// <param name="factor">通用规则变量</param>
        public PlcFactorConfig(ScadaBase.AcquireDev.FactorConfig factor)
        {
            // Settings come from factor.GetMore with fallbacks. Both formats are "name-length",
            // and only the name before the '-' is stored.
            string storageSetting = factor.GetMore<string>("storageFormat", "");
            string channelSetting = factor.GetMore<string>("channelType", "");
            StartAddr = factor.GetMore<int>("startAddr", 0);
            BitAddr = factor.GetMore<int>("bitAddr", 0);
            ReadWrite = factor.GetMore<string>("readWrite", "");
            // A setting without '-', the empty fallback included, splits into one part, so reading
            // part 1 throws. The length after the '-' must be an integer.
            string[] storageParts = storageSetting.Split('-');
            string[] channelParts = channelSetting.Split('-');
            StorageFormat = storageParts[0];
            ChannelType = channelParts[0];
            int storageLength = int.Parse(storageParts[1]);
            int channelLength = int.Parse(channelParts[1]);
            // AddrLength counts the storage units a value spans. A channel length of 32 over a
            // storage length of 16 gives 2, while an equal or shorter channel, such as a 1-long
            // BIT, gives 1.
            if (channelLength <= storageLength)// 一个地址的BIT类型 或者 上连类型长度<=储存区长度
            {
                AddrLength = 1;
            }
            else
            {
               // Integer division truncates, so a channel length of 48 over 32 gives 1.
               AddrLength = channelLength / storageLength;
            }
        }
        /// <summary>
        /// 储存区格式
        /// </summary>
        public string StorageFormat { get; set; }
        /// <summary>
        /// 上联通道类型
        /// </summary>
        public string ChannelType { get; set; }
        /// <summary>
        /// 起始地址
        /// </summary>
        public int StartAddr { get; set; }
        /// <summary>
        /// 地址长度n个单位
        /// </summary>
        public int AddrLength { get; set; }
        /// <summary>
        /// BIT位地址
        /// </summary>
        public int BitAddr { get; set; }
        /// <summary>
        /// 读写权限
        /// </summary>
        public string ReadWrite { get; set; }
    }
    /// <summary>
    /// 连续PLC变量段
    /// </summary>
    public class SegmentCommand
    {
        /// <summary>
        /// 连续PLC变量段
        /// </summary>
        public SegmentCommand(string id, int[] indexes, byte[] command)
        {
            Id = id;
            Indexes = indexes;
            Command = command;
        }

        /// <summary>
        /// 段编号
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 段上变量索引集合
        /// </summary>
        public int[] Indexes { get; set; }

        /// <summary>
        /// 段上联报文
        /// </summary>
        public byte[] Command { get; set; }
    }
    /// <summary>
    /// 验证
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// An optional minus, digits, then an optional '.' with digits. A leading '+', an exponent
        /// and a bare ".5" all fail.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NumberReg = new System.Text.RegularExpressions.Regex(@"^(\-?\d+)(\.\d+)?$");
        /// <summary>
        /// The same as NumberReg but with no fractional part.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IntegerReg = new System.Text.RegularExpressions.Regex(@"^\-?\d+$");
        private static readonly System.Text.RegularExpressions.Regex HexReg = new System.Text.RegularExpressions.Regex(@"^[0-9A-Fa-f]+$");

        /// <summary>
        /// 是否是0或者1
        /// </summary>
        public static bool IsBool(string str)
        {
            if (str == "0" || str == "1")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 是否整数或小数
        /// </summary>
        public static bool IsNumber(this string str)
        {
            return NumberReg.IsMatch(str);
        }

        /// <summary>
        /// 是否16进制
        /// </summary>
        public static bool IsWordNumber(string str)
        {
            // "0AFF" passes, "AFF" fails on length, and "" fails the regex, which needs at least
            // one digit.
            if(!HexReg.IsMatch(str))
            {
                return false;
            }
            if(str.Length % 4 != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 是通道类型是否合适
        /// </summary>
        public static bool IsNumber(this string str, string channelType)
        {
            try
            {
                // 浮点数
                if (channelType.StartsWith("FLOAT") || channelType.StartsWith("DOUBLE"))
                {
                    // Floating types check only the pattern, not the range, so "1e5" fails and a
                    // very long digit string passes.
                    if (NumberReg.IsMatch(str))
                    {
                        return true;
                    }
                    return false;
                }
                // 整数
                if (!IntegerReg.IsMatch(str))
                {
                    return false;
                }
                // A digit string beyond int range makes int.Parse throw, which the catch below
                // turns into false.
                int res = int.Parse(str);
                if (channelType.StartsWith("Unsigned"))
                {
                    if(res >= 0 && res <= ushort.MaxValue)
                    {
                        return true;
                    }
                    return false;
                }
                else if(channelType.StartsWith("Signed"))
                {
                    if (res >= short.MinValue && res <= short.MaxValue)
                    {
                        return true;
                    }
                    return false;
                }
                else if (channelType == "BYTE")
                {
                    if (res >= 0 && res <= byte.MaxValue)
                    {
                        return true;
                    }
                    return false;
                }
                else if (channelType == "BCD8")
                {
                    // The BCD limits are the largest decimals with two, four and eight digits.
                    if (res >= 0 && res <= 99)
                    {
                        return true;
                    }
                    return false;
                }
                else if (channelType == "BCD16")
                {
                    if (res >= 0 && res <= 9999)
                    {
                        return true;
                    }
                    return false;
                }
                else if (channelType == "BCD32")
                {
                    if (res >= 0 && res <= 99999999)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Any other type, including INT, BIT, CONT, ASCII or an unknown name, accepts
                    // any integer that fits in an int.
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
