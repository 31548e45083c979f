/*
 * Tests the shared helpers of the base library: typed extras on a device config, loading a drive
 * from an assembly file through IoC, install-path lookup, device/factor key parsing, and reading,
 * writing and naming files. IoC and Locations are static. The Locations checks compare against the
 * install directory prepared by the shared LocationsFixture, which xUnit passes in through the
 * "Locations" collection.
 */
using ScadaBase.AcquireDev;
using ScadaBase.AcquireDrive;
using ScadaBase.Common;
using ScadaBase.Tools;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Scada.Tests
{
    /// <summary>
    /// Joining this collection gives the class the same LocationsFixture instance as the other
    /// classes in it, so every Locations.Get call resolves against one install directory.
    /// </summary>
    [Collection("Locations")]
    public class CommonTests
    {
        private readonly LocationsFixture locations;

        public CommonTests(LocationsFixture locations)
        {
            this.locations = locations;
        }

        [Fact]
        public void GetMoreConvertsEachSupportedTypeAndFallsBackToTheDefault()
        {
            var config = new DeviceConfig();
            config.SetMore("s", "text");
            config.SetMore("i", "41");
            // Setting "i" a second time replaces its value rather than adding an entry. That is
            // why six SetMore calls leave five entries and "i" reads back as 42.
            config.SetMore("i", "42");
            config.SetMore("d", "1.5");
            config.SetMore("b", "7");
            config.SetMore("t", "True");

            Assert.Equal("text", config.GetMore("s", ""));
            Assert.Equal(42, config.GetMore("i", 0));
            Assert.Equal(1.5, config.GetMore("d", 0.0));
            Assert.Equal((byte)7, config.GetMore("b", (byte)0));
            Assert.True(config.GetMore("t", false));
            Assert.Equal(9, config.GetMore("missing", 9));
            // A long default is not converted, so the default 5 comes back even though "i" holds
            // "42". An int default over the unparsable "text" throws FormatException instead of
            // falling back.
            Assert.Equal(5L, config.GetMore("i", 5L));
            Assert.Equal(5, config.More.Count);
            Assert.Throws<FormatException>(() => config.GetMore("s", 0));
        }

        [Fact]
        public void IoCLoadsADriveFromItsAssemblyFile()
        {
            // Both failures throw the base Exception type, so the test tells them apart only by
            // message text.
            Assert.Equal("File not found", Assert.Throws<Exception>(() => IoC.Register<AcquireDriveBase>("missing.dll")).Message);
            Assert.Equal("Type not found", Assert.Throws<Exception>(() => IoC.Register<AcquireDriveBase>(Path.Combine(AppContext.BaseDirectory, "QuickModbusRtuDrive.dll"))).Message);

            IoC.Register<AcquireDriveBase>(Path.Combine(AppContext.BaseDirectory, "MemoryAcquireDrive.dll"));

            // Get returns an instance of the type registered just above.
            Assert.Equal("MemoryAcquireDrive", IoC.Get<AcquireDriveBase>()!.GetType().Name);
        }

        [Fact]
        public void LocationsMapsKeysFromTheInstallDirAboveTheProgramAndCreatesFolders()
        {
            Assert.Equal(locations.InstallDir, Locations.Get("root"));
            Assert.Equal(Path.Combine(locations.InstallDir, "last_store.txt"), Locations.Get("lastStoreFile"));
            Assert.Equal(Path.Combine(locations.InstallDir, "data", "logs"), Locations.Get("logs"));
            // Looking up "logs" must also create the folder, not just build its path.
            Assert.True(Directory.Exists(Locations.Get("logs")));
            Assert.Equal("Location not found", Assert.Throws<Exception>(() => Locations.Get("nothing")).Message);
        }

        [Fact]
        public void ParseKeyFindsTheDeviceAndFactorIndex()
        {
            var devices = new List<Device> { Run.NewDevice("Pump1", 0, 0, 0, Run.Factor("Flow"), Run.Factor("Flow.Avg")) };

            // The device name ends at the first dot, so the rest, "Flow.Avg", is matched as one
            // factor name and gives index 1.
            DeviceFactorKey.ParseKey(devices, "Pump1.Flow.Avg", out Device? device, out int index);
            Assert.Same(devices[0], device);
            Assert.Equal(1, index);
            DeviceFactorKey.ParseKey(devices, devices[0].Factors[0].Key, out device, out index);
            Assert.Equal(0, index);
            // An unknown device gives null and -1. A key with no factor part ("Pump1") also gives
            // no device. A known device with an unknown factor ("Pump1.Level") returns the device
            // with index -1.
            DeviceFactorKey.ParseKey(devices, "Pump2.Flow", out device, out index);
            Assert.Null(device);
            Assert.Equal(-1, index);
            DeviceFactorKey.ParseKey(devices, "Pump1", out device, out index);
            Assert.Null(device);
            DeviceFactorKey.ParseKey(devices, "Pump1.Level", out device, out index);
            Assert.NotNull(device);
            Assert.Equal(-1, index);
        }

        [Theory]
        [InlineData("utf-8-bom")]
        [InlineData("utf-8")]
        [InlineData("utf-16")]
        public void GetLinesDetectsTheEncodingAndDropsEmptyLines(string encoding)
        {
            string file = Path.GetTempFileName();
            // UTF8Encoding(true) writes the UTF-8 byte order mark and Encoding.Unicode writes
            // UTF-16 little-endian with its mark, so the cases cover marked UTF-8, unmarked UTF-8
            // and UTF-16.
            Encoding enc = encoding == "utf-16" ? Encoding.Unicode : new UTF8Encoding(encoding == "utf-8-bom");
            // Neither the blank middle line nor the trailing newline may produce an empty entry.
            File.WriteAllText(file, "第一行\r\n\r\nsecond\n", enc);

            List<string> lines = FileHelper.GetLines(file);
            File.Delete(file);

            Assert.Equal(new[] { "第一行", "second" }, lines);
            // The file was deleted above, so this checks that a missing file gives an empty list
            // rather than an exception.
            Assert.Empty(FileHelper.GetLines(file));
        }

        [Fact]
        public void SetContentPassesOnAFailedWrite()
        {
            // The random folder is never created, so the write fails. ThrowsAny also accepts
            // subclasses such as DirectoryNotFoundException.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "a.txt");

            Assert.ThrowsAny<IOException>(() => FileHelper.SetContent(file, new List<string> { "a" }));
        }

        [Fact]
        public void IdCreatorMakesSixCharactersStartingWithALetter()
        {
            // Six lowercase characters with a letter first; uniqueness is not checked.
            Assert.Matches(new Regex("^[a-z][a-z0-9]{5}$"), IdCreator.Create());
        }
    }
}
