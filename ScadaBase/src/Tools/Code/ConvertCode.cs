/*
 * Converts between hex text, byte arrays, packed decimal digits and fixed-width date strings.
 * DecToHex and HexToDec form inverse pairs: one packs each decimal digit of a number into its own
 * 4-bit nibble, the other unpacks nibbles back into decimal digits. The byte overloads add a
 * big-endian layout on top of that, and a sign in the top bit for the 4-byte form.
 */
namespace ScadaBase.Tools.Code;

public static class ConvertCode
{
    public static byte[] StringToByteArray(string str)
    {
        byte[] buff;
        string[] array;
        // With spaces the text is split on them, so "0A 1B" and "A 1B" both work; without spaces
        // it is cut into pairs, so "0A1B" gives {0x0A, 0x1B} and its length must be even.
        if (str.IndexOf(' ') != -1)
        {
            array = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            buff = new byte[array.Length];
        }
        else
        {
            buff = new byte[str.Length / 2];
            array = new string[str.Length / 2];
            for (int i = 0; i < str.Length; i += 2)
            {
                array[i / 2] = str.Substring(i, 2);
            }
        }
        for (int i = 0; i < array.Length; i++)
        {
            buff[i] = Convert.ToByte(array[i], 16);
        }
        return buff;
    }

    public static string ByteArrayToString(this byte[] data, int len = -1, string divider = " ")
    {
        if (data == null)
        {
            return "null";
        }
        // A len of -1 means the whole array; otherwise only the first len bytes are printed, e.g.
        // {0x0A, 0xFF} gives "0A FF".
        if (len == -1)
        {
            len = data.Length;
        }
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < len; i++)
        {
            if (i != 0)
            {
                sb.Append(divider);
            }
            sb.Append(data[i].ToString("X2"));
        }
        return sb.ToString();
    }

    public static DateTime StringToDateTime(this string str)
    {
        // Reads fixed positions with no separators: a 4-digit year, then two digits each for
        // month, day, hour, minute and second.
        return new DateTime(
            int.Parse(str.Substring(0, 4)), int.Parse(str.Substring(4, 2)), int.Parse(str.Substring(6, 2)),
            int.Parse(str.Substring(8, 2)), int.Parse(str.Substring(10, 2)), int.Parse(str.Substring(12, 2))
            );
    }

    /// <summary>
    /// 十进制转十六进制(将十进制的每位数分别表示为十六进制)
    /// </summary>
    /// <param name="num">十进制数</param>
    /// <returns>十六进制数</returns>
    public static int DecToHex(int num)
    {
        // Each pass moves one decimal digit into the next nibble: 1234 becomes 0x1234, which is
        // 4660; zero and negative input give 0 because the loop never runs.
        int hex = 0;
        int n = 1;
        while (num > 0)
        {
            hex += num % 10 * n;
            num /= 10;
            n *= 16;
        }
        return hex;
    }

    /// <summary>
    /// Returns the packed digits big-endian in 1, 2 or 4 bytes. Any other size returns null. With
    /// 4 bytes a negative number is packed from its magnitude with the sign in the top bit.
    /// </summary>
    public static byte[] DecToHex(int num, int bytes)
    {
        if (bytes == 1)
        {
            return new byte[] { (byte)DecToHex(num) };
        }
        else if (bytes == 2)
        {
            // BitConverter gives the low byte first on little-endian hosts, so the pair is swapped
            // to big-endian: 1234 gives {0x12, 0x34}.
            byte[] value = BitConverter.GetBytes((short)DecToHex(num));
            return new byte[] { value[1], value[0] };
        }
        else if (bytes == 4)
        {
            // For -12 the magnitude packs to 0x12 and the sign then sets bit 7 of the first byte,
            // giving {0x80, 0x00, 0x00, 0x12}.
            var hex = num < 0 ? -DecToHex(-num) : DecToHex(num);
            var negative = hex < 0;
            if (hex < 0)
            {
                hex = -hex;
            }
            var value = BitConverter.GetBytes(hex);
            var head = value[3];
            if (negative)
            {
                head = (byte)(head | 0x80);
            }
            return new byte[] { head, value[2], value[1], value[0] };
        }
        return null;
    }

    /// <summary>
    /// 十六进制转十进制(将十六进制的每位数分别表示为十进制)
    /// </summary>
    /// <param name="hex">十六进制数</param>
    /// <returns>十进制数</returns>
    public static int HexToDec(int hex)
    {
        int num = 0;
        int n = 1;
        while (hex > 0)
        {
            num += hex % 16 * n;
            hex /= 16;
            n *= 10;
        }
        return num;
    }

    /// <summary>
    /// byte转十进制(将数据分成specifiedByteCount个byte之后再转换)
    /// </summary>
    /// <param name="bytes">byte[]数据</param>
    /// <param name="start">byte[]开始位置</param>
    /// <param name="length">byte[]结束位置</param>
    /// <returns>十进制数</returns>
    public static int HexToDec(byte[] bytes, int start, int length)
    {
        if (length == 1)
        {
            return HexToDec(bytes[start]);
        }
        else if (length == 2)
        {
            return HexToDec((bytes[start] << 8) + bytes[start + 1]);
        }
        else if (length == 4)
        {
            // Bit 7 of the first byte is the sign, bits 4 to 6 are dropped, and only its low
            // nibble is kept as a digit; {0x80, 0x00, 0x00, 0x12} gives -12.
            bool negative = (bytes[start] & 0x80) != 0;
            var hex = HexToDec(((bytes[start] & 0x0f) << 24) + (bytes[start + 1] << 16) + (bytes[start + 2] << 8) + bytes[start + 3]);
            if (negative)
            {
                return -hex;
            }
            return hex;
        }
        return 0;
    }
}
