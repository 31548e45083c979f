/*
 * Big-endian integer-to-byte helpers, plus a bit-order reversal used when building the association
 * request.
 */
namespace DlmsDrive.Tools
{
    /// <summary>
    /// 处理字节转换的工具包
    /// </summary>
    public class ByteConvert
    {
        public static byte[] ToBytes(byte value)
        {
            return new byte[] { value };
        }

        /// <summary>
        /// Writes the most significant byte first, so 0x012C gives 01 2C.
        /// </summary>
        public static byte[] ToBytes(ushort value)
        {
            return new byte[] { (byte)((value >> 8) & 0xff), (byte)(value & 0xff) };
        }

        public static byte[] ToBytes(uint value) 
        {
            return new byte[] { (byte)((value >> 24) & 0xff),
                                (byte)((value >> 16) & 0xff),
                                (byte)((value >> 8) & 0xff),
                                (byte)(value & 0xff) };
        }

        /// <summary>
        /// Shifts the low bit of value into ret eight times, which reverses the bit order. For
        /// example, 0x04 becomes 0x20 and 0x01 becomes 0x80.
        /// </summary>
        public static byte SwapBits(byte value) 
        {
            byte ret = 0x00;
            for (int i = 0; i != 8; i++) 
            {
                ret = (byte)((ret << 1) | (value & 0x01));
                value = (byte)(value >> 1);
            }
            return ret;
        }
    }
}
