/*
 * Exercises the change-triggered, time-triggered and alarm store bases through small subclasses
 * that count or record the calls each base makes into them. Each test configures a store, hands it
 * devices built by Pump, calls Initialize and Store in a chosen order and checks which inserts,
 * rows or counts came out. The time-triggered tests also read the record files the base writes
 * under the install directory that LocationsFixture prepares.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Store;
using ScadaBase.Tools.Code;
using Xunit;

namespace Scada.Tests
{
    /// <summary>
    /// Joining the collection means LocationsFixture has already pointed Locations at the temporary
    /// install directory; xUnit does not run tests of one collection in parallel.
    /// </summary>
    [Collection("Locations")]
    public class StoreTests
    {
        private readonly LocationsFixture locations;

        public StoreTests(LocationsFixture locations)
        {
            this.locations = locations;
        }

        private class ChangeStore : ChangeTriggerStoreBase
        {
            public bool CanConnect = true;
            public int Cleared;
            public List<(List<string> Keys, List<string> Values, List<DateTime> Times)> Inserts { get; } = new List<(List<string>, List<string>, List<DateTime>)>();

            public bool OpenThrows;

            /// <summary>
            /// Throws when OpenThrows is set, otherwise reports CanConnect as the connection state.
            /// </summary>
            protected override void Open() => Connected = OpenThrows ? throw new IOException("no database") : CanConnect;
            protected override void Close() => Connected = false;
            protected override void CreateTableStructure() { }
            protected override void InsertTableData(List<string> keys, List<string> values, List<DateTime> times) => Inserts.Add((keys, values, times));
            protected override int FactorRecordNum(string deviceName, string factorName, string beginTime, string endTime) => 0;
            protected override string FactorQueryData(string deviceName, string factorName, string beginTime, string endTime, string pageSize, string start) => "";
            protected override string FactorChartData(string deviceName, string factorName, string beginTime, string endTime) => "";
            protected override void ClearTableData() => Cleared++;
            public long Stamp(DateTime time) => TimeStamp2(time);
        }

        private class TimeStore : TimeTriggerStoreBase
        {
            public List<(string Table, List<string> Names, List<string> Values, List<int> States)> Rows { get; } = new List<(string, List<string>, List<string>, List<int>)>();
            public List<string> Kept { get; } = new List<string>();
            public List<string> Removed { get; } = new List<string>();

            protected override void Open() => Connected = true;
            protected override void Close() => Connected = false;
            protected override void CreateDeviceTable(string tableName) { }
            protected override void CreateDeviceColumns(string tableName, List<string> factorNames) { }
            protected override void InsertDeviceRow(string tableName, List<string> factorNames, List<string> vals, List<int> stas) => Rows.Add((tableName, factorNames, vals, stas));
            protected override int DeviceRecordNum(string tableName, string factorNames, string beginTime, string endTime) => 0;
            protected override string DeviceQueryData(string tableName, string factorNames, string beginTime, string endTime, string pageSize, string start) => "";
            protected override string DeviceChartData(string tableName, string factorNames, string beginTime, string endTime) => "";
            protected override void KeepDeviceColumns(string tableName, List<string> factorNames) => Kept.Add(tableName);
            protected override void RemoveUnuseTable(List<string> tableNames) => Removed.AddRange(tableNames);
            protected override void ClearTableData(string tableName) { }
            /// <summary>
            /// Sets LatestStoreTime from a chosen time so a test can place the last store wherever
            /// it needs.
            /// </summary>
            public void StoredAt(DateTime time) => LatestStoreTime = TicksToTimestamp(time.Ticks);
        }

        private class AlarmStore : AlarmStoreBase
        {
            public bool Ready;
            public int Stored;

            protected override void Open() { }
            protected override void Close() { }
            protected override bool InitializeStore() => Ready;
            protected override void DoStore() => Stored++;
            public override int GetAlarmNum(string beginTime, string endTime) => 0;
            public override string GetAlarmData(string beginTime, string endTime, string pageSize, string start) => "";
            public override bool ExecuteOperation(string operation) => false;
            public long Stamp => TimeStamp;
            public long ToStamp(long ticks) => TicksToTimestamp(ticks);
            public long ToTicks(long timestamp) => TimestampToTicks(timestamp);
        }

        private static Device Pump()
        {
            // Factor c is built without Store = true, unlike a and b, and never appears in any
            // stored key, name or row below.
            var device = Run.NewDevice("Pump", 0, 0, 0, Run.Factor("a"), Run.Factor("b"), new FactorConfig { Name = "c" });
            device.State = DeviceState.Normal;
            return device;
        }

        private static string Record(string file, string id)
        {
            // Finds the one line starting with the id and a tab and returns its second
            // tab-separated field; Single throws when the id is missing or repeated.
            return File.ReadAllLines(Locations.Get(file)).Single(line => line.StartsWith(id + "\t")).Split('\t')[1];
        }

        [Fact]
        public void ChangeTriggerStoresOnlyChangedFactorsWithTheirDataTime()
        {
            var device = Pump();
            var store = new ChangeStore();
            store.SetConfig(new StoreConfig { Name = "change" });
            store.SetDevices(new List<Device> { device });
            device.Factors[0].OriginValue = "1";
            device.Factors[2].OriginValue = "3";

            store.Store();
            Assert.Empty(store.Inserts);
            store.Initialize();
            // The first Store after Initialize writes only a, since b is empty and c is not
            // stored; the second finds nothing changed.
            store.Store();
            store.Store();
            // Writing the same 1 into a is not a change, so this round stores only b.
            device.Factors[0].OriginValue = "1";
            device.Factors[1].OriginValue = "2";
            store.Store();

            Assert.Equal(2, store.Inserts.Count);
            Assert.Equal(new[] { "Pump.a" }, store.Inserts[0].Keys);
            Assert.Equal(new[] { "1" }, store.Inserts[0].Values);
            // Keys join device and factor names with a dot, and the time stored is the factor's
            // DataTime parsed back into a DateTime.
            Assert.Equal(device.Factors[0].DataTime.StringToDateTime(), Assert.Single(store.Inserts[0].Times));
            Assert.Equal(new[] { "Pump.b" }, store.Inserts[1].Keys);
        }

        [Fact]
        public void AnInitializeErrorIsLoggedAndTheStoreStaysOff()
        {
            var device = Pump();
            device.Factors[0].OriginValue = "1";
            var logger = new TestLogger();
            var store = new ChangeStore { OpenThrows = true };
            store.SetConfig(new StoreConfig { Name = "change" });
            store.SetLogger(logger);
            store.SetDevices(new List<Device> { device });

            // Open throws inside Initialize; the logger receives exactly the exception message,
            // and later Store calls insert nothing.
            store.Initialize();
            store.Store();

            Assert.Equal("no database", Assert.Single(logger.Lines));
            Assert.Empty(store.Inserts);
        }

        [Fact]
        public void ChangeTriggerOperationsTestWashClearRebuildAndUnknown()
        {
            var store = new ChangeStore { CanConnect = false };
            store.SetConfig(new StoreConfig { Name = "change" });

            Assert.False(store.ExecuteOperation("test"));
            Assert.False(store.ExecuteOperation("clear"));
            // Once connected, test, wash, clear and rebuild succeed and an unknown name fails;
            // ClearTableData runs twice over all these calls.
            store.CanConnect = true;
            Assert.True(store.ExecuteOperation("test"));
            Assert.True(store.ExecuteOperation("wash"));
            Assert.True(store.ExecuteOperation("clear"));
            Assert.True(store.ExecuteOperation("rebuild"));
            Assert.False(store.ExecuteOperation("drop"));
            Assert.Equal(2, store.Cleared);
        }

        [Fact]
        public void StoreTimeStampsAreUniqueWithinTheSameMillisecond()
        {
            var store = new ChangeStore();
            DateTime time = DateTime.Now;

            long first = store.Stamp(time);

            // Stamping the same DateTime again gives the previous value plus one, so stores within
            // one millisecond still get distinct stamps.
            Assert.Equal(new[] { first + 1, first + 2 }, new[] { store.Stamp(time), store.Stamp(time) });
        }

        [Fact]
        public void TimeTriggerStoresOneRowPerDeviceAtTheIntervalAndRecordsItsTable()
        {
            var config = new StoreConfig { Id = "interval", Name = "time" };
            config.SetMore("intervalTime", "100");
            var store = new TimeStore();
            store.SetConfig(config);
            store.SetDevices(new List<Device> { Pump() });
            store.Initialize();

            // The first Store right after Initialize is not yet due; after the 150 ms sleep one
            // Store writes a row and the next, called at once, does not.
            store.Store();
            Assert.Empty(store.Rows);
            Thread.Sleep(150);
            store.Store();
            store.Store();

            var row = Assert.Single(store.Rows);
            // The table name is dt_ plus the lower-cased device name, and only the stored factors
            // a and b become columns.
            Assert.Equal("dt_pump", row.Table);
            Assert.Equal(new[] { "a", "b" }, row.Names);
            Assert.Equal(new[] { (int)DeviceState.Normal, (int)DeviceState.Normal }, row.States);
            // The store records its table and its last store stamp under its Id, one tab-separated
            // line per Id in the files named in locations.json.
            Assert.Equal("dt_pump", Record("storeSolutionTables", "interval"));
            Assert.True(long.Parse(Record("lastStoreFile", "interval")) > 0);
            Assert.StartsWith(locations.InstallDir, Locations.Get("lastStoreFile"));
        }

        [Fact]
        public void TimeTriggerStoresAtAListedTimeOncePerMinute()
        {
            DateTime now = DateTime.Now;
            var config = new StoreConfig { Id = "specific", Name = "time" };
            // storeTime lists this minute and the next, separated by a space, making the current
            // minute a store moment.
            config.SetMore("storeMoment", "specificTime");
            config.SetMore("storeTime", $"{now:HH:mm} {now.AddMinutes(1):HH:mm}");
            var store = new TimeStore();
            store.SetConfig(config);
            var device = Pump();
            device.Factors[0].OriginValue = "5";
            store.SetDevices(new List<Device> { device });
            store.Initialize();
            // Backdating the last store by three minutes leaves the current minute unstored, so
            // the first Store writes and the second finds the minute done.
            store.StoredAt(now.AddMinutes(-3));

            store.Store();
            store.Store();

            // Unlike the change trigger, the time trigger writes b's empty value too.
            Assert.Equal(new[] { "5", "" }, Assert.Single(store.Rows).Values);
        }

        [Fact]
        public void TimeTriggerWashDropsTablesNoDeviceUses()
        {
            var store = new TimeStore();
            store.SetConfig(new StoreConfig { Id = "wash", Name = "time" });
            // A device with no factors still gets its table dt_old recorded, and the second
            // Initialize with Pump appends to a comma-separated list.
            store.SetDevices(new List<Device> { Run.NewDevice("Old", 0, 0, 0) });
            store.Initialize();
            store.SetDevices(new List<Device> { Pump() });
            store.Initialize();
            Assert.Equal("dt_old,dt_pump", Record("storeSolutionTables", "wash"));

            // Wash drops each recorded table no current device uses, keeps the columns of the
            // rest, and rewrites the record to the tables still in use.
            Assert.True(store.ExecuteOperation("wash"));

            Assert.Equal(new[] { "dt_old" }, store.Removed);
            Assert.Equal(new[] { "dt_pump" }, store.Kept);
            Assert.Equal("dt_pump", Record("storeSolutionTables", "wash"));
        }

        [Fact]
        public void AlarmStoreStoresOnlyOnceReadyAndStampsTime()
        {
            var store = new AlarmStore();

            // Store before Initialize, and after an Initialize whose InitializeStore returns
            // false, skips DoStore; only after a successful Initialize does it run.
            store.Store();
            store.Initialize();
            store.Store();
            store.Ready = true;
            store.Initialize();
            store.Store();

            Assert.Equal(1, store.Stored);
            // Two reads of TimeStamp differ, so each read gives a new value.
            Assert.NotEqual(store.Stamp, store.Stamp);
            // Stamp zero sits at 1970-01-01 08:00 in DateTime ticks, and a whole-second time
            // converted to a stamp and back returns the same ticks.
            Assert.Equal(0, store.ToStamp(new DateTime(1970, 1, 1, 8, 0, 0).Ticks));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9).Ticks, store.ToTicks(store.ToStamp(new DateTime(2024, 5, 6, 7, 8, 9).Ticks)));
        }
    }
}
