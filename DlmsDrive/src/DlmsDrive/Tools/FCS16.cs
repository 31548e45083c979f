/*
 * Runs a reflected CRC over length bytes from start, beginning at 0xFFFF and xoring 0x8408
 * whenever a 1 bit is shifted out, then inverts the result and swaps its two bytes before
 * returning it.
 */
namespace DlmsDrive.Tools
{
    /// <summary>
    /// HDLC帧校验序列（CRC-16/X.25）
    /// </summary>
    public class FCS16
    {
        /// <summary>
        /// 计算帧校验序列，返回值高字节为校验码低字节，以便ByteConvert.ToBytes按低字节在前写入
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="start">起始位置</param>
        /// <param name="length">长度</param>
        public static ushort CountFCS16(byte[] data, int start, int length)
        {
            int fcs = 0xFFFF;
            for (int i = start; i < start + length; i++)
            {
                fcs ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    fcs = (fcs & 0x0001) != 0 ? (fcs >> 1) ^ 0x8408 : fcs >> 1;
                }
            }
            // The mask keeps 16 bits, because ~ on an int also sets the upper 16 bits.
            fcs = ~fcs & 0xFFFF;
            return (ushort)(((fcs & 0xFF) << 8) | (fcs >> 8));
        }
    }
}
