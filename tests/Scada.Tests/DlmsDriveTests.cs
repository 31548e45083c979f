/*
 * Runs DlmsDrive against stub links: a DlmsMeterLink whose Registers the tests fill and change,
 * and a TestLink whose sent frames are inspected. Start builds a device whose factors are
 * addressed by short name or by logical name, stores the protocol switches in the device config
 * and initializes the drive on the link. Each test then repeats Acquire through Run.Until until
 * the expected factor value or device state appears.
 */
using DeviceStubs;
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Link;
using Xunit;

namespace Scada.Tests
{
    public class DlmsDriveTests
    {
        /// <summary>
        /// 记录每次打开链路时波特率的电表
        /// </summary>
        private class BaudRecordingMeter : DlmsMeterLink
        {
            public List<string> Bauds { get; } = new List<string>();

            /// <summary>
            /// The baud rate is captured before base.Open, so each entry is the setting that open
            /// used. A missing config or key records "".
            /// </summary>
            public override void Open()
            {
                Bauds.Add(Config?.GetMore("baudRate", "") ?? "");
                base.Open();
            }
        }

        private static (AcquireDrives.DlmsDrive, Device) Start(LinkBase meter, bool useLn, bool transferProtocol, params string[] keys)
        {
            // Each key serves as both the factor name and its address: an OBIS code with class 3
            // for logical names, a short-name address otherwise. The tests can therefore fill
            // meter registers under the same strings.
            var device = Run.NewDevice("meter", 10, 40, 50, keys.Select(key => useLn
                ? Run.Factor(key, "classId", "3", "obis", key)
                : Run.Factor(key, "snAddr", key)).ToArray());
            device.Config.SetMore("useLn", useLn.ToString());
            device.Config.SetMore("transferProtocol", transferProtocol.ToString());
            var drive = new AcquireDrives.DlmsDrive();
            drive.Initialize(null!, meter, device);
            return (drive, device);
        }

        [Fact]
        public void ReadsByShortNameAgainEveryCycle()
        {
            var meter = new DlmsMeterLink();
            meter.Registers["0100"] = "4321";
            meter.Registers["0108"] = "77";
            var (drive, device) = Start(meter, false, false, "0100", "0108");

            Assert.True(Run.Until(drive.Acquire, () => device.Factors[1].OriginValue == "77"));
            Assert.Equal("4321", device.Factors[0].OriginValue);
            // Changing a register after the first full read and waiting for the new value shows
            // the meter is read again each cycle, not answered from the first result.
            meter.Registers["0100"] = "1234";
            Assert.True(Run.Until(drive.Acquire, () => device.Factors[0].OriginValue == "1234"));
            Assert.Equal(DeviceState.Normal, device.State);
        }

        [Fact]
        public void ReadsByLogicalNameAgainEveryCycle()
        {
            var meter = new DlmsMeterLink();
            meter.Registers["1.0.1.8.0.255"] = "123";
            var (drive, device) = Start(meter, true, false, "1.0.1.8.0.255");

            Assert.True(Run.Until(drive.Acquire, () => device.Factors[0].OriginValue == "123"));
            meter.Registers["1.0.1.8.0.255"] = "124";
            Assert.True(Run.Until(drive.Acquire, () => device.Factors[0].OriginValue == "124"));
        }

        [Fact]
        public void EachMeterIsAddressedWithItsOwnAddressesAfterAnotherIsInitialized()
        {
            var (first, firstLink) = (new AcquireDrives.DlmsDrive(), new TestLink());
            var (second, secondLink) = (new AcquireDrives.DlmsDrive(), new TestLink());
            foreach (var (drive, link, addr) in new[] { (first, firstLink, "5"), (second, secondLink, "9") })
            {
                var device = Run.NewDevice("meter" + addr, 10, 40, 50, Run.Factor("a", "snAddr", "0100"));
                device.Config.SetMore("transferProtocol", "false");
                device.Config.SetMore("targetAddr", addr);
                drive.Initialize(null!, link, device);
            }

            // The first drive starts acquiring only after the second one was initialized with
            // address 9. Its frame still carrying 0x0B (5<<1|1 = 11) at byte 3, after the 0x7E
            // flag and two format bytes, shows each drive keeps its own target address. The second
            // drive's 9<<1|1 = 19 gives 0x13.
            Assert.True(Run.Until(first.Acquire, () => firstLink.Sent.Count > 0));
            Assert.True(Run.Until(second.Acquire, () => secondLink.Sent.Count > 0));

            // 单字节HDLC地址为 地址<<1|1
            Assert.Equal(0x0B, firstLink.Sent[0][3]);
            Assert.Equal(0x13, secondLink.Sent[0][3]);
        }

        [Fact]
        public void ARegisterTheMeterLacksFailsTheCycleAndTheNextCycleStartsAgain()
        {
            var meter = new DlmsMeterLink();
            meter.Registers["0100"] = "1";
            var (drive, device) = Start(meter, false, false, "0100", "0200");

            // Register 0200 is missing, so the cycle fails and the state drops. Adding the
            // register afterwards must let a later cycle start over and read it.
            Assert.True(Run.Until(drive.Acquire, () => device.State == DeviceState.CommunicationWithAutoReduceInterval));
            meter.Registers["0200"] = "2";
            Assert.True(Run.Until(drive.Acquire, () => device.Factors[1].OriginValue == "2"));
        }

        [Fact]
        public void TheIec1107SwitchSendsAt300BaudThenRecoversTheLinkConfig()
        {
            var meter = new BaudRecordingMeter();
            // The link gets a SerialPort config at 9600 baud, so the switch to 300 and the return
            // to 9600 show up in Bauds.
            meter.SetConfig(new LinkConfig { LinkDrive = "SerialPort" });
            meter.Config!.SetMore("baudRate", "9600");
            meter.Registers["0100"] = "4321";
            var (drive, device) = Start(meter, false, true, "0100");

            Assert.True(Run.Until(drive.Acquire, () => device.Factors[0].OriginValue == "4321"));
            // Only the first two opens are checked: 300 for the switch, then the original 9600.
            Assert.Equal(new[] { "300", "9600" }, meter.Bauds.Take(2));
        }
    }
}
