/*
 * Tests the conversions between PLC channel bytes and value text in both directions, the
 * validators that check typed values against a channel type, and the hex, BCD, date and
 * database-null helpers. The channel type name fixes both the byte count and the byte order.
 * ValueToBytes output is read back through BytesToValue to show the two directions agree.
 */
using ScadaBase.Tools.Code;
using ScadaBase.Tools.PLC;
using Xunit;

namespace Scada.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Unsigned10 reads 12 34 as 0x1234 = 4660, and Unsigned01 swaps it to 0x3412 = 13330. Each
        /// INT and FLOAT row holds 0x00000102 = 258 or 0x3FC00000 = 1.5, with the bytes placed in
        /// the order the digits give. BCD reads each nibble as a decimal digit. For BIT, position 0
        /// is the 0x80 bit of the first byte and position 9 is the 0x40 bit of the second. ASCII10
        /// swaps the pair, and an unknown type gives "".
        /// </summary>
        [Theory]
        [InlineData("Unsigned10", "12 34", 0, "4660")]
        [InlineData("Unsigned01", "12 34", 0, "13330")]
        [InlineData("Signed10", "FF FE", 0, "-2")]
        [InlineData("Signed01", "FE FF", 0, "-2")]
        [InlineData("INT0123", "00 00 01 02", 0, "258")]
        [InlineData("INT1032", "00 00 02 01", 0, "258")]
        [InlineData("INT2301", "01 02 00 00", 0, "258")]
        [InlineData("INT3210", "02 01 00 00", 0, "258")]
        [InlineData("FLOAT0123", "3F C0 00 00", 0, "1.5")]
        [InlineData("FLOAT1032", "C0 3F 00 00", 0, "1.5")]
        [InlineData("FLOAT2301", "00 00 3F C0", 0, "1.5")]
        [InlineData("FLOAT3210", "00 00 C0 3F", 0, "1.5")]
        [InlineData("DOUBLE01234567", "3F F8 00 00 00 00 00 00", 0, "1.5")]
        [InlineData("DOUBLE67452301", "00 00 00 00 00 00 3F F8", 0, "1.5")]
        [InlineData("DOUBLE10325476", "F8 3F 00 00 00 00 00 00", 0, "1.5")]
        [InlineData("DOUBLE76543210", "00 00 00 00 00 00 F8 3F", 0, "1.5")]
        [InlineData("BYTE", "FF", 0, "255")]
        [InlineData("BCD8", "45", 0, "45")]
        [InlineData("BCD16", "12 34", 0, "1234")]
        [InlineData("BCD32", "01 23 45 67", 0, "1234567")]
        [InlineData("BIT", "80 00", 0, "1")]
        [InlineData("BIT", "80 00", 1, "0")]
        [InlineData("BIT", "00 40", 9, "1")]
        [InlineData("CONT", "12 AB", 0, "12AB")]
        [InlineData("ASCII10", "42 41", 0, "AB")]
        [InlineData("ASCII0123", "41 00 42 00", 0, "AB")]
        [InlineData("UNKNOWN", "00", 0, "")]
        public void BytesToValueReadsEachChannelType(string channelType, string hex, int bitPos, string expected)
        {
            // A leading zero byte is added and reading starts at index 1, so the start offset is
            // tested and not just index 0.
            byte[] data = ConvertCode.StringToByteArray("00 " + hex);

            Assert.Equal(expected, ByteNumberConvert.BytesToValue(channelType, data, 1, bitPos));
        }

        /// <summary>
        /// BIT skips the read-back because ValueToBytes sets the lowest bit (01), while reading
        /// position 0 looks at the 0x80 bit and would give 0. BCD32 marks a negative value with the
        /// top bit of the first byte (81 23 45 67). ASCII1032 pads the third character with a zero
        /// byte that reading drops again.
        /// </summary>
        [Theory]
        [InlineData("Unsigned10", "4660", "12 34")]
        [InlineData("Unsigned01", "4660", "34 12")]
        [InlineData("Signed10", "-2", "FF FE")]
        [InlineData("INT1032", "258", "00 00 02 01")]
        [InlineData("FLOAT0123", "1.5", "3F C0 00 00")]
        [InlineData("DOUBLE76543210", "1.5", "00 00 00 00 00 00 F8 3F")]
        [InlineData("BYTE", "255", "FF")]
        [InlineData("BCD8", "45", "45")]
        [InlineData("BCD16", "1234", "12 34")]
        [InlineData("BCD32", "1234567", "01 23 45 67")]
        [InlineData("BCD32", "-1234567", "81 23 45 67")]
        [InlineData("BIT", "1", "01")]
        [InlineData("CONT", "12AB", "12 AB")]
        [InlineData("ASCII1032", "ABC", "42 41 00 43")]
        public void ValueToBytesWritesWhatBytesToValueReads(string channelType, string value, string hex)
        {
            byte[] bytes = ByteNumberConvert.ValueToBytes(channelType, value);

            Assert.Equal(ConvertCode.StringToByteArray(hex), bytes);
            if (channelType != "BIT")
            {
                Assert.Equal(value, ByteNumberConvert.BytesToValue(channelType, bytes, 0, 0));
            }
        }

        /// <summary>
        /// Bad input gives a zero-filled array the size of the type. Bad input here means
        /// non-numeric text, a value out of range (-40000 for 16-bit signed, 256 for a byte, 2 for
        /// a bit) or a fraction for an integer type.
        /// </summary>
        [Theory]
        [InlineData("Unsigned10", "abc", "00 00")]
        [InlineData("Signed01", "-40000", "00 00")]
        [InlineData("INT0123", "1.5", "00 00 00 00")]
        [InlineData("FLOAT3210", "x", "00 00 00 00")]
        [InlineData("DOUBLE01234567", "", "00 00 00 00 00 00 00 00")]
        [InlineData("BYTE", "256", "00")]
        [InlineData("BCD16", "x", "00 00")]
        [InlineData("BIT", "2", "00")]
        public void ValueToBytesGivesZerosForBadInput(string channelType, string value, string hex)
        {
            Assert.Equal(ConvertCode.StringToByteArray(hex), ByteNumberConvert.ValueToBytes(channelType, value));
        }

        [Fact]
        public void ValueToBytesGivesNullForAnUnknownTypeOrTextLongerThanItsLayout()
        {
            // Null instead of zeros marks a type with no layout. ASCII10 has room for only two
            // characters, so three are refused the same way.
            Assert.Null(ByteNumberConvert.ValueToBytes("WORD", "1"));
            Assert.Null(ByteNumberConvert.ValueToBytes("ASCII10", "ABC"));
        }

        [Fact]
        public void ValidatorChecksNumbersAgainstTheChannelType()
        {
            // Without a channel type only plain decimals pass; exponents and a leading plus fail.
            // With a type the range is checked too: 65535 is the top for Unsigned10, -32768 passes
            // Signed, 100 fails BCD8, and a nine-digit value fails BCD32. Fractions fail integer
            // types.
            Assert.True("-1.5".IsNumber());
            Assert.False("1e3".IsNumber());
            Assert.False("+1".IsNumber());
            Assert.True("65535".IsNumber("Unsigned10"));
            Assert.False("65536".IsNumber("Unsigned10"));
            Assert.True("-32768".IsNumber("Signed"));
            Assert.False("32768".IsNumber("Signed01"));
            Assert.False("1.5".IsNumber("Signed10"));
            Assert.True("1.5".IsNumber("FLOAT0123"));
            Assert.False("256".IsNumber("BYTE"));
            Assert.False("100".IsNumber("BCD8"));
            Assert.True("9999".IsNumber("BCD16"));
            Assert.False("100000000".IsNumber("BCD32"));
            Assert.False("99999999999".IsNumber("CONT"));
            // Hex digits of either case pass, while the three-character "12A" is rejected.
            Assert.True(Validator.IsWordNumber("12AB34cd"));
            Assert.False(Validator.IsWordNumber("12A"));
            Assert.True(Validator.IsBool("0"));
            Assert.False(Validator.IsBool("2"));
        }

        [Fact]
        public void ConvertCodeReadsAndWritesHexDatesAndPackedDigits()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1B }, ConvertCode.StringToByteArray("0A 1B"));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, ConvertCode.StringToByteArray("0A1B"));
            Assert.Equal("0A-1B", new byte[] { 0x0A, 0x1B, 0x2C }.ByteArrayToString(2, "-"));
            Assert.Equal("null", ((byte[])null!).ByteArrayToString());
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), "20240102030405".StringToDateTime());
            // DecToHex packs decimal digits as BCD, so 1234 becomes 0x1234, and HexToDec reverses
            // this. The array overload pads to the requested length and gives null for a length of
            // 3.
            Assert.Equal(0x1234, ConvertCode.DecToHex(1234));
            Assert.Equal(1234, ConvertCode.HexToDec(0x1234));
            Assert.Equal(new byte[] { 0x00, 0x12 }, ConvertCode.DecToHex(12, 2));
            Assert.Null(ConvertCode.DecToHex(12, 3));
            // The top bit of the first byte is read as the sign, matching the BCD32 layout above.
            Assert.Equal(-1234567, ConvertCode.HexToDec(new byte[] { 0x81, 0x23, 0x45, 0x67 }, 0, 4));
        }

        [Fact]
        public void SafeConvertGivesTheDefaultForADatabaseNull()
        {
            Assert.Equal("null", SafeConvert.ToDouble(DBNull.Value));
            Assert.Equal("1.5", SafeConvert.ToDouble("1.5"));
            Assert.Equal("0", SafeConvert.ToInt32(DBNull.Value, "0"));
            Assert.Equal("42", SafeConvert.ToInt32(42L));
            Assert.Equal("", SafeConvert.ToString(DBNull.Value));
            Assert.Equal("x", SafeConvert.ToString("x"));
        }
    }
}
