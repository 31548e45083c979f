using DeviceStubs;
using ScadaBase.AcquireDev;
using ScadaBase.Interact;
using ScadaBase.Link;
using Xunit;

namespace Scada.Tests
{
    public class Iec104DriveTests
    {
        private static (AcquireDrives.Iec104Drive, Device) Start(LinkBase link, params FactorConfig[] factors)
        {
            var device = Run.NewDevice("station", 0, 0, 50, factors);
            var drive = new AcquireDrives.Iec104Drive();
            drive.Initialize(null!, link, device);
            return (drive, device);
        }

        [Fact]
        public void InterrogationValuesLandByAddrAndAControlIsReadBack()
        {
            var station = new Iec104StationLink();
            station.Values[1] = 12.5f;
            station.Values[2] = 7f;
            var (drive, device) = Start(station, Run.Factor("a", "addr", "1"), Run.Factor("b", "addr", "2"));

            Assert.True(Run.Until(drive.Acquire, () => device.Factors[1].OriginValue == "7"));
            Assert.Equal("12.5", device.Factors[0].OriginValue);
            Assert.Equal("20", device.Factors[0].InnerData);
            ControlResult? result = null;
            // The callback has already run when Control returns, which is why the result is
            // checked right away.
            drive.Control(1, "3.25", r => result = r);
            Assert.Equal(ControlResult.Success, result);
            Assert.True(Run.Until(drive.Acquire, () => device.Factors[1].OriginValue == "3.25"));
        }

        [Fact]
        public void AFrameArrivingInTwoPiecesIsReadWhenComplete()
        {
            var link = new TestLink();
            var (drive, device) = Start(link, Run.Factor("a", "addr", "2"));
            // The frame is 0x68, a length, four control bytes, type 0x0D (short float), count 1, a
            // two-byte cause, common address 1 and the three-byte address 2. Then come 00 00 50
            // 40, read little-endian as 0x40500000 = 3.25, and a quality byte.
            byte[] frame = { 0x68, 0x12, 0, 0, 0, 0, 0x0D, 0x01, 0x14, 0x00, 0x01, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x50, 0x40, 0x00 };

            // Seven bytes are not a whole frame, so nothing is read until the rest arrives.
            link.Receive(frame[..7]);
            Assert.Equal("", device.Factors[0].OriginValue);
            link.Receive(frame[7..]);

            Assert.Equal("3.25", device.Factors[0].OriginValue);
            // The S frame carries receive number 1, sent as 0x02 because the number sits one bit
            // up in the control field.
            Assert.Equal(new byte[] { 0x68, 0x04, 0x01, 0x00, 0x02, 0x00 }, link.Sent.Last());
        }

        [Fact]
        public void AReconnectDropsThePartialFrameOfTheOldConnection()
        {
            var link = new TestLink();
            var (drive, device) = Start(link, Run.Factor("a", "addr", "2"));
            byte[] frame = { 0x68, 0x12, 0, 0, 0, 0, 0x0D, 0x01, 0x14, 0x00, 0x01, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x50, 0x40, 0x00 };

            link.Receive(frame[..7]);
            // The reconnect must throw away the seven buffered bytes; otherwise they would be read
            // in front of the new full frame.
            link.Reconnect();
            link.Receive(frame);

            Assert.Equal("3.25", device.Factors[0].OriginValue);
        }

        [Fact]
        public void AFrameForAnotherCommonAddressStillCountsTowardTheReceiveNumber()
        {
            var link = new TestLink();
            var (drive, device) = Start(link, Run.Factor("a", "addr", "2"));

            // This frame is for common address 2, not 1. The single acknowledgement after both
            // frames still carries receive number 2 (0x04), so the frame was counted.
            link.Receive(0x68, 0x12, 0, 0, 0, 0, 0x0D, 0x01, 0x14, 0x00, 0x02, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x50, 0x40, 0x00);
            link.Receive(0x68, 0x12, 0, 0, 0, 0, 0x0D, 0x01, 0x14, 0x00, 0x01, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x50, 0x40, 0x00);

            Assert.Equal(new byte[] { 0x68, 0x04, 0x01, 0x00, 0x04, 0x00 }, Assert.Single(link.Sent));
        }

        [Fact]
        public void EachMonitorObjectTypeLandsInItsFactor()
        {
            var link = new TestLink();
            var (drive, device) = Start(link,
                Run.Factor("single", "addr", "1"),
                Run.Factor("double", "addr", "2"),
                Run.Factor("normalized", "addr", "3"),
                Run.Factor("scaled", "addr", "4", "dataType", "integerValueUnsigned"),
                Run.Factor("f5", "addr", "5"),
                Run.Factor("f6", "addr", "6"));

            // Type 0x01 is a single point, 0x03 a double point, 0x09 a normalized value and 0x0B a
            // scaled value. FE FF read as signed gives -2, while FF FF with integerValueUnsigned
            // gives 65535.
            link.Receive(0x68, 0x0E, 0, 0, 0, 0, 0x01, 0x01, 0x14, 0, 0x01, 0, 0x01, 0, 0, 0x01);
            link.Receive(0x68, 0x0E, 0, 0, 0, 0, 0x03, 0x01, 0x14, 0, 0x01, 0, 0x02, 0, 0, 0x02);
            link.Receive(0x68, 0x10, 0, 0, 0, 0, 0x09, 0x01, 0x14, 0, 0x01, 0, 0x03, 0, 0, 0xFE, 0xFF, 0);
            link.Receive(0x68, 0x10, 0, 0, 0, 0, 0x0B, 0x01, 0x14, 0, 0x01, 0, 0x04, 0, 0, 0xFF, 0xFF, 0);
            // SQ=1：一个起始地址，两个连续的浮点值
            link.Receive(0x68, 0x17, 0, 0, 0, 0, 0x0D, 0x82, 0x14, 0, 0x01, 0, 0x05, 0, 0, 0, 0, 0xC0, 0x3F, 0, 0, 0, 0x20, 0x40, 0);

            // Setting SQ in 0x82 with count 2 places the second float at address 6 (5+1). The
            // float bytes decode as 0x3FC00000 = 1.5 and 0x40200000 = 2.5.
            Assert.Equal(new[] { "1", "2", "-2", "65535", "1.5", "2.5" }, device.Factors.Select(f => f.OriginValue));
        }

        /// <summary>
        /// Each dataType picks the command type id at byte 6: 45 single, 46 double, 48 normalized,
        /// 49 scaled, 50 float. Bytes 12 to 14 hold address 7, low byte first.
        /// </summary>
        [Theory]
        [InlineData("singlePoint", "1", 45)]
        [InlineData("doublePoint", "2", 46)]
        [InlineData("normalizeValue", "-5", 48)]
        [InlineData("integerValueUnsigned", "65535", 49)]
        [InlineData("floatValue", "1.5", 50)]
        public void ControlSendsTheCommandOfTheFactorsDataType(string dataType, string value, byte typeId)
        {
            var link = new TestLink();
            var (drive, _) = Start(link, Run.Factor("a", "addr", "7", "dataType", dataType));
            ControlResult? result = null;

            drive.Control(0, value, r => result = r);

            Assert.Equal(ControlResult.Success, result);
            Assert.Equal(typeId, link.Sent.Last()[6]);
            Assert.Equal(new byte[] { 0x07, 0x00, 0x00 }, link.Sent.Last()[12..15]);
        }

        /// <summary>
        /// Values the type cannot take are refused before anything is sent: 2 for a single point, 4
        /// for a double point, 40000 above the signed 16-bit range, -1 for an unsigned type, and
        /// text.
        /// </summary>
        [Theory]
        [InlineData("singlePoint", "2")]
        [InlineData("doublePoint", "4")]
        [InlineData("integerValue", "40000")]
        [InlineData("normalizeValueUnsigned", "-1")]
        [InlineData("floatValue", "abc")]
        public void ControlAnswersIllegalDataForAValueTheTypeCannotTake(string dataType, string value)
        {
            var link = new TestLink();
            var (drive, _) = Start(link, Run.Factor("a", "addr", "7", "dataType", dataType));
            ControlResult? result = null;

            drive.Control(0, value, r => result = r);

            Assert.Equal(ControlResult.IllegalData, result);
            Assert.Empty(link.Sent);
        }
    }
}
