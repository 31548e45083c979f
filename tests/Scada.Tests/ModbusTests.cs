/*
 * Pins the request frames ModbusHelper builds for RTU, TCP and ASCII, its checks on replies, and
 * how SegmentHelper turns PLC factors into read commands. Expected frames are hex text turned into
 * bytes by Hex, so each assertion compares a whole frame including its CRC or LRC. Plc builds a
 * device and its PlcFactorConfig list from compact specs for the segment tests.
 */
using QuickModbusRtuDrive.Tools;
using ScadaBase.AcquireDev;
using ScadaBase.Tools.Code;
using ScadaBase.Tools.PLC;
using System.Text;
using Xunit;

namespace Scada.Tests
{
    public class ModbusTests
    {
        private static byte[] Hex(string text) => ConvertCode.StringToByteArray(text);

        [Fact]
        public void ReadHoldingRegistersInRtuTcpAndAscii()
        {
            // RTU: slave 1, function 03, start 0x0000, count 0x000A, then two CRC bytes.
            Assert.Equal(Hex("01 03 00 00 00 0A C5 CD"), ModbusHelper.ReadMultiRegisterRtu(1, 0, 10));
            // TCP drops the CRC and starts with transaction id 7, taken from the second argument,
            // then protocol 0 and length 6, which counts the unit id and the five bytes after it.
            Assert.Equal(Hex("00 07 00 00 00 06 01 03 00 00 00 0A"), ModbusHelper.ReadMultiRegisterTcp(1, 7, 0, 10));
            Assert.Equal(":01030000000AF2\r\n", Encoding.ASCII.GetString(ModbusHelper.ReadMultiRegisterAscii(1, 0, 10)));
        }

        [Fact]
        public void OtherRequestFramesCarryTheirFunctionCodes()
        {
            Assert.Equal(Hex("11 01 00 13 00 25 0E 84"), ModbusHelper.ReadMultiCoilRtu(0x11, 0x13, 0x25));
            Assert.Equal(Hex("11 02 00 C4 00 16 BA A9"), ModbusHelper.ReadMultiDiscreteRtu(0x11, 0xC4, 0x16));
            Assert.Equal(Hex("11 04 00 08 00 01 B2 98"), ModbusHelper.ReadInputRegisterRtu(0x11, 8, 1));
            // Switching a coil on sends FF 00; the TCP call below with false sends 00 00.
            Assert.Equal(Hex("11 05 00 AC FF 00 4E 8B"), ModbusHelper.WriteOneCoilRtu(0x11, 0xAC, true));
            Assert.Equal(Hex("11 06 00 01 00 03 9A 9B"), ModbusHelper.WriteOneRegisterRtu(0x11, 1, 0x00, 0x03));
            Assert.Equal(Hex("11 10 00 01 00 02 04 00 0A 01 02 C6 F0"), ModbusHelper.WriteMultiRegisterRtu(0x11, 1, 2, 0x00, 0x0A, 0x01, 0x02));
            Assert.Equal(Hex("00 01 00 00 00 06 11 05 00 AC 00 00"), ModbusHelper.WriteOneCoilTcp(0x11, 1, 0xAC, false));
        }

        [Fact]
        public void RtuReplyCheckAcceptsAGoodReplyAndRefusesBadCrcExceptionAndLength()
        {
            Assert.True(ModbusHelper.CheckRecvValidRtu(Hex("01 03 02 00 0A 38 43")));
            // Rejected in turn: a changed CRC byte, an exception reply with the function code's
            // high bit set, a byte count of 4 over only 2 data bytes, and a frame cut off after
            // the count.
            Assert.False(ModbusHelper.CheckRecvValidRtu(Hex("01 03 02 00 0A 38 44")));
            Assert.False(ModbusHelper.CheckRecvValidRtu(Hex("01 83 02 C0 F1")));
            Assert.False(ModbusHelper.CheckRecvValidRtu(Hex("01 03 04 00 0A 38 43")));
            Assert.False(ModbusHelper.CheckRecvValidRtu(Hex("01 03 02")));
        }

        [Fact]
        public void TcpReplyCheckComparesTheMbapLength()
        {
            // Valid only when the length field equals the bytes after it: 5 passes, 6 fails, and
            // the exception reply 83 fails though its length 3 matches.
            Assert.True(ModbusHelper.CheckRecvValidTcp(Hex("00 01 00 00 00 05 01 03 02 00 0A")));
            Assert.False(ModbusHelper.CheckRecvValidTcp(Hex("00 01 00 00 00 06 01 03 02 00 0A")));
            Assert.False(ModbusHelper.CheckRecvValidTcp(Hex("00 01 00 00 00 03 01 83 02")));
        }

        [Fact]
        public void AsciiReplyCheckDecodesAndVerifiesTheLrc()
        {
            // The hex between the colon and CRLF comes back as bytes with the LRC included; a
            // wrong LRC or a missing line feed fails.
            Assert.True(ModbusHelper.CheckRecvValidAscii(Encoding.ASCII.GetBytes(":010302000AF0\r\n"), out byte[] data));
            Assert.Equal(Hex("01 03 02 00 0A F0"), data);
            Assert.False(ModbusHelper.CheckRecvValidAscii(Encoding.ASCII.GetBytes(":010302000AF1\r\n"), out _));
            Assert.False(ModbusHelper.CheckRecvValidAscii(Encoding.ASCII.GetBytes(":010302000AF0\r\r"), out _));
        }

        private static (Device, List<PlcFactorConfig>) Plc(params string[] specs)
        {
            var device = new Device(new DeviceConfig { Id = "dev", Name = "dev" });
            var configs = new List<PlcFactorConfig>();
            foreach (string spec in specs)
            {
                // A spec is storageFormat:startAddr:channelType with an optional readWrite part,
                // RW by default; the whole spec is also the factor name.
                string[] parts = spec.Split(':');
                FactorConfig config = Run.Factor(spec, "storageFormat", parts[0], "startAddr", parts[1], "channelType", parts[2], "readWrite", parts.Length > 3 ? parts[3] : "RW");
                device.Factors.Add(new Factor(config, device));
                configs.Add(new PlcFactorConfig(config));
            }
            return (device, configs);
        }

        [Fact]
        public void SegmentsGroupFactorsPerStorageFormatInAddressOrder()
        {
            var (device, configs) = Plc("4-16:110:Signed10-16", "4-16:100:FLOAT0123-32", "3-16:5:Unsigned10-16", "0-1:7:BIT-1", "1-1:3:BIT-1", "4-16:120:Signed10-16:WO");

            var commands = SegmentHelper.GetSegmentCommandList(device, 1, configs, false);

            // Here commands come out grouped as formats 4, 3, 0, 1 with ids counting from 1;
            // inside a segment factors sort by address, so index 1 at 100 precedes index 0 at 110.
            Assert.Equal(new[] { "t4_dev_1", "t3_dev_2", "t0_dev_3", "t1_dev_4" }, commands.Select(c => c.Id));
            Assert.Equal(new[] { 1, 0 }, commands[0].Indexes);
            // Registers 100 to 110 give count 11; the write-only factor at 120 is left out, so the
            // segment stops at 110.
            Assert.Equal(ModbusHelper.ReadMultiRegisterRtu(1, 100, 11), commands[0].Command);
            Assert.Equal(ModbusHelper.ReadMultiCoilRtu(1, 7, 1), commands[2].Command);
        }

        [Fact]
        public void ASegmentEndsBefore125RegistersOr2000Bits()
        {
            var (device, configs) = Plc("4-16:0:Signed10-16", "4-16:123:FLOAT0123-32", "4-16:124:FLOAT0123-32", "0-1:0:BIT-1", "0-1:1999:BIT-1", "0-1:2000:BIT-1");

            var commands = SegmentHelper.GetSegmentCommandList(device, 1, configs, false);

            // Registers 0 to 124 make exactly 125, so factor 2, ending at 125, opens a new
            // segment; coils 0 to 1999 make 2000 bits, so the coil at 2000 opens another.
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2 }, new[] { 3, 4 }, new[] { 5 } }, commands.Select(c => c.Indexes));
            Assert.Equal(ModbusHelper.ReadMultiRegisterRtu(1, 0, 125), commands[0].Command);
        }

        [Fact]
        public void OneByOneMakesACommandPerReadableFactor()
        {
            var (device, configs) = Plc("4-16:110:FLOAT0123-32", "3-16:5:Unsigned10-16:WO", "1-1:3:BIT-1");

            var commands = SegmentHelper.GetSegmentCommandList(device, 1, configs, true);

            // One by one, ids end in the factor's own index, the write-only factor 1 gets no
            // command, and the float still reads 2 registers.
            Assert.Equal(new[] { "t4_dev_0", "t1_dev_2" }, commands.Select(c => c.Id));
            Assert.Equal(ModbusHelper.ReadMultiRegisterRtu(1, 110, 2), commands[0].Command);
            Assert.Equal(ModbusHelper.ReadMultiDiscreteRtu(1, 3, 1), commands[1].Command);
        }
    }
}
