/*
 * Store base that writes one row per device on a schedule, either after a fixed interval or at
 * listed clock times, into per-device tables named by DeviceTableName. InitializeStore reads the
 * schedule settings and creates tables and columns for each device's stored factors. DoStore
 * checks the schedule against LatestStoreTime, inserts a row per device and advances that time.
 * Two tab-separated text files located through Locations keep state keyed by the config Id: the
 * last store timestamp, and a comma-separated list of the tables created for this store, which
 * WashData and RebuildTable use to find tables to drop.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Tools.Code;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScadaBase.Store
{
    /// <summary>
    /// 定时触发存储
    /// </summary>
    public abstract class TimeTriggerStoreBase : StoreBase
    {
        /// <summary>
        /// 存储时刻
        /// </summary>
        private string StoreMoment = "";

        /// <summary>
        /// 存储时间列表
        /// </summary>
        private string[] StoreTimes = new string[0];

        /// <summary>
        /// 定时时间间隔
        /// </summary>
        private long IntervalTime;

        /// <summary>
        /// 最新存储时间戳
        /// </summary>
        private long latestStoreTime = -1;

        /// <summary>
        /// 最新存储时间戳
        /// </summary>
        protected long LatestStoreTime
        {
            get
            {
                // -1 marks that no value has been loaded or set yet.
                if (latestStoreTime == -1)
                {
                    // The current timestamp is cached first, so only this first read consults the
                    // file. The file's value is returned but not cached, and later reads return
                    // the cached current time.
                    latestStoreTime = TimeStamp;
                    // Any read or parse error falls through to the cached field, which already
                    // holds the current time.
                    try
                    {
                        string allPath = Locations.Get("lastStoreFile");
                        // Without the file, the current time is returned.
                        if (!File.Exists(allPath))
                            return TimeStamp;

                        Dictionary<string, string> dict = GetStoreInfo(allPath);
                        // Entries are keyed by the config Id, with an empty key when there is no
                        // config.
                        string key = Config == null ? "" : Config.Id;
                        if (dict.ContainsKey(key))
                            return long.Parse(dict[key]);
                        return TimeStamp;
                    }
                    catch
                    {
                    }
                }
                return latestStoreTime;
            }
            set
            {
                // The field is updated before the file write, so a failing write is silently
                // ignored and the in-memory value still holds.
                latestStoreTime = value;
                try
                {
                    string allPath = Locations.Get("lastStoreFile");
                    // The whole file is read, modified and written back, so entries for other
                    // stores in the same file are kept.
                    Dictionary<string, string> dict = GetStoreInfo(allPath);
                    string key = Config == null ? "" : Config.Id;
                    if (dict.ContainsKey(key))
                        dict[key] = latestStoreTime.ToString();
                    else
                        dict.Add(key, latestStoreTime.ToString());
                    SetStoreInfo(allPath, dict);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 创建设备表
        /// </summary>
        /// <param name="tableName">表名</param>
        protected abstract void CreateDeviceTable(string tableName);

        /// <summary>
        /// 创建设备列
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称集合</param>
        protected abstract void CreateDeviceColumns(string tableName, List<string> factorNames);

        /// <summary>
        /// 插入设备行
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称集合</param>
        /// <param name="vals">因子数据集合</param>
        /// <param name="stas">因子状态集合</param>
        protected abstract void InsertDeviceRow(string tableName, List<string> factorNames, List<string> vals, List<int> stas);

        /// <summary>
        /// 获取设备的存储记录数
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        protected abstract int DeviceRecordNum(string tableName, string factorNames, string beginTime, string endTime);

        /// <summary>
        /// 获取设备的存储数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="start">开始数</param>
        protected abstract string DeviceQueryData(string tableName, string factorNames, string beginTime, string endTime, string pageSize, string start);

        /// <summary>
        /// 获取设备的存储图表数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        protected abstract string DeviceChartData(string tableName, string factorNames, string beginTime, string endTime);

        /// <summary>
        /// 维持设备列，删除无用列
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="factorNames">因子名称集合</param>
        protected abstract void KeepDeviceColumns(string tableName, List<string> factorNames);

        /// <summary>
        /// 清除无用的表
        /// </summary>
        /// <param name="tableNames">表名称集合</param>
        protected abstract void RemoveUnuseTable(List<string> tableNames);

        /// <summary>
        /// 清除数据
        /// </summary>
        /// <param name="tableName">表名</param>
        protected abstract void ClearTableData(string tableName);

        /// <summary>
        /// 设备表名称
        /// </summary>
        /// <param name="device">设备</param>
        protected string DeviceTableName(Device device)
        {
            // Example: a device named "Pump1" maps to the table "dt_pump1", so names differing
            // only in case share one table.
            return "dt_" + device.Config.Name.ToLower();
        }

        /// <summary>
        /// 设备表名称
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        protected string DeviceTableName(string deviceName)
        {
            // Same naming rule for callers that have only the device name, so queries reach the
            // table that DoStore writes.
            return "dt_" + deviceName.ToLower();
        }

        /// <summary>
        /// 初始化存储
        /// </summary>
        protected override bool InitializeStore()
        {
            if (Config == null)
                return false;

            // Defaults are interval scheduling every 60000 ms with no listed times.
            StoreMoment = Config.GetMore("storeMoment", "interval");
            IntervalTime = Config.GetMore("intervalTime", 60000);
            string storeTimes = Config.GetMore("storeTime", "");
            // Times are separated by spaces, so "08:00 12:30" gives two entries, later compared as
            // HH:mm strings against the current clock.
            StoreTimes = storeTimes.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Setting it to now makes the first interval count from start-up, and the setter also
            // writes this value to the file.
            LatestStoreTime = TimeStamp;

            Open();
            // A failed connection is logged and reported as not ready without calling Close.
            if (!Connected)
            {
                Logger?.StoreLog(Config.Name, false, "Fail to connect");
                return false;
            }

            try
            {
                // CreateTableStructure swallows per-table errors itself, so this catch only sees
                // failures outside those calls.
                CreateTableStructure();
                Close();
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// 执行存储
        /// </summary>
        protected override void DoStore()
        {
            if (Config == null)
                return;

            try
            {
                // Only the StoreMoment values "interval" and "specificTime" can set preStore; any
                // other value never stores.
                bool preStore = false;

                if (StoreMoment == "interval")
                {
                    // LatestStoreTime is in milliseconds and is converted to ticks to compare with
                    // DateTime.Now. Example: an IntervalTime of 60000 needs 60000 × 10000 =
                    // 600,000,000 ticks since the last store.
                    long lastTime = TimestampToTicks(LatestStoreTime);
                    if (DateTime.Now.Ticks - lastTime >= IntervalTime * TimeSpan.TicksPerMillisecond)
                        preStore = true;
                }
                else if (StoreMoment == "specificTime")
                {
                    string curTime = DateTime.Now.ToString(@"HH:mm");
                    // Storing happens only while the current minute is one of the listed times.
                    if (StoreTimes.Contains(curTime))
                    {
                        long lastTime = TimestampToTicks(LatestStoreTime);
                        DateTime tm = new DateTime(lastTime);
                        // Prevents several stores within the same listed minute. With a store at
                        // 08:00 on day 5, further calls at 08:00 that day are skipped, and 08:00
                        // on day 6 stores again because the day of month differs.
                        if (tm.ToString(@"HH:mm") != curTime || tm.Day != DateTime.Now.Day)
                            preStore = true;
                    }
                }

                // Returns before opening a connection when the schedule does not fire.
                if (!preStore)
                    return;

                Open();
                // On a failed connection LatestStoreTime is not advanced, so the next call tries
                // again.
                if (!Connected)
                    return;

                if (preStore)
                {
                    try
                    {
                        // An exception from any device stops the loop, so later devices get no row
                        // this round.
                        foreach (var device in Devices)
                        {
                            List<string> factorNames = new List<string>();
                            List<string> vals = new List<string>();
                            List<int> stas = new List<int>();
                            foreach (var factor in device.Factors)
                            {
                                var cfg = factor.Config;
                                if (cfg.Store)
                                {
                                    factorNames.Add(cfg.Name);
                                    vals.Add(factor.TransferValue);
                                    // Each stored factor's status entry is the device's state, so
                                    // all entries for one device are equal.
                                    stas.Add((int)device.State);
                                }
                            }

                            string tableName = DeviceTableName(device);
                            // Called for every device, even one with no stored factors, in which
                            // case the lists are empty.
                            InsertDeviceRow(tableName, factorNames, vals, stas);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger?.StoreLog(Config.Name, false, ex.Message);
                    }
                    // Advanced even when inserting threw, so a failed round is not retried until
                    // the schedule fires again.
                    LatestStoreTime = TimeStamp;
                }

                Close();
            }
            catch (Exception ex)
            {
                Logger?.StoreLog(Config.Name, false, ex.Message);
            }
        }

        #region 子方法

        /// <summary>
        /// 创建表结构
        /// </summary>
        private void CreateTableStructure()
        {
            // Only factors whose config has Store set get columns, the same filter that DoStore
            // uses for values.
            foreach (var device in Devices)
            {
                List<string> factorNames = new List<string>();
                foreach (var factor in device.Factors)
                {
                    var cfg = factor.Config;
                    if (cfg.Store)
                    {
                        factorNames.Add(cfg.Name);
                    }
                }

                string tableName = DeviceTableName(device);
                // The table is recorded before creation is tried, so WashData and RebuildTable see
                // it even if creation fails.
                AddTableRecord(tableName);

                // Errors from table and column creation are ignored so that one device does not
                // stop the others.
                try
                {
                    CreateDeviceTable(tableName);
                }
                catch
                {
                }

                try
                {
                    CreateDeviceColumns(tableName, factorNames);
                }
                catch
                {
                }
            }
        }

        /// <inheritdoc/>
        public override int GetRecordNum(string deviceName, string factorNames, string beginTime, string endTime)
        {
            // Each query opens its own connection and closes it before returning.
            try
            {
                Open();
                if (!Connected)
                    return -1;

                // The device name goes through DeviceTableName, so its case does not matter;
                // factorNames passes through unchanged.
                int num = DeviceRecordNum(DeviceTableName(deviceName), factorNames, beginTime, endTime);
                Close();
                return num;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
                // Closes only when the failure came after a successful connection.
                if (Connected)
                    Close();
                // -1 separates failure from a real count of zero.
                return -1;
            }
        }

        /// <inheritdoc/>
        public override string GetRecordData(string deviceName, string factorNames, string beginTime, string endTime, string pageSize, string start)
        {
            try
            {
                Open();
                if (!Connected)
                    return "";

                string json = DeviceQueryData(DeviceTableName(deviceName), factorNames, beginTime, endTime, pageSize, start);
                Close();
                return json;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
                if (Connected)
                    Close();
                return "";
            }
        }

        /// <inheritdoc/>
        public override string GetChartData(string deviceName, string factorNames, string beginTime, string endTime)
        {
            try
            {
                Open();
                if (!Connected)
                    return "";

                string json = DeviceChartData(DeviceTableName(deviceName), factorNames, beginTime, endTime);
                Close();
                return json;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
                if (Connected)
                    Close();
                return "";
            }
        }

        /// <inheritdoc/>
        public override bool ExecuteOperation(string operation)
        {
            if (Config != null)
                Logger?.StoreLog(Config.Name, true, $"Operation: {operation}");

            // Unknown operation names return false.
            switch (operation)
            {
                case "test":
                    return TestConnection();
                case "wash":
                    return WashData();
                case "clear":
                    return ClearData();
                case "rebuild":
                    return RebuildTable();
                default:
                    return false;
            }
        }

        /// <summary>
        /// 测试连接
        /// </summary>
        private bool TestConnection()
        {
            try
            {
                // The connection result is captured before Close.
                Open();
                bool connected = Connected;
                Close();
                return connected;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 清洗数据
        /// </summary>
        private bool WashData()
        {
            // Returns false without touching tables when the connection fails.
            Open();
            if (!Connected)
                return false;

            bool ret = false;

            try
            {
                // useTables collects every current device's table, after KeepDeviceColumns has
                // trimmed its columns to the stored factor names.
                List<string> useTables = new List<string>();
                foreach (var device in Devices)
                {
                    List<string> factorNames = new List<string>();
                    foreach (var factor in device.Factors)
                    {
                        var cfg = factor.Config;
                        if (cfg.Store)
                        {
                            factorNames.Add(cfg.Name);
                        }
                    }

                    string tableName = DeviceTableName(device);
                    useTables.Add(tableName);
                    KeepDeviceColumns(tableName, factorNames);
                }

                // Tables recorded in the file that belong to no current device are taken out of
                // the record first and then dropped.
                List<string> localTables = GetTableRecord();
                List<string> unuseTables = new List<string>();
                // Example: a record of "dt_a,dt_b" with only device A left gives unuseTables
                // ["dt_b"].
                for (int i = localTables.Count - 1; i >= 0; i--)
                {
                    if (!useTables.Contains(localTables[i]))
                    {
                        unuseTables.Add(localTables[i]);
                    }
                }
                if (unuseTables.Count != 0)
                {
                    // If dropping throws afterwards, the record is already updated and the
                    // exception is logged below.
                    RemoveTableRecord(unuseTables);
                    RemoveUnuseTable(unuseTables);
                }

                ret = true;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
            }

            Close();
            return ret;
        }

        /// <summary>
        /// 清除数据
        /// </summary>
        private bool ClearData()
        {
            // Only current devices' tables are cleared; tables recorded for removed devices are
            // left as they are.
            Open();
            if (!Connected)
                return false;

            bool ret = false;
            try
            {
                foreach (var device in Devices)
                {
                    string tableName = DeviceTableName(device);
                    ClearTableData(tableName);
                }
                // True only if every table was cleared without an exception.
                ret = true;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
            }

            Close();
            return ret;
        }

        /// <summary>
        /// 重建表
        /// </summary>
        private bool RebuildTable()
        {
            Open();
            if (!Connected)
                return false;

            bool ret = false;
            try
            {
                // The union of recorded tables and current device tables is dropped, so tables
                // left by removed devices go too.
                List<string> tables = GetTableRecord();
                foreach (var device in Devices)
                {
                    string tableName = DeviceTableName(device);
                    if (!tables.Contains(tableName))
                        tables.Add(tableName);
                }

                // Errors while dropping are ignored so that CreateTableStructure still runs and
                // recreates the tables and their record.
                if (tables.Count != 0)
                {
                    try
                    { RemoveTableRecord(tables); }
                    catch
                    { }
                    try
                    { RemoveUnuseTable(tables); }
                    catch
                    { }
                }

                CreateTableStructure();
                ret = true;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
            }
            Close();
            return ret;
        }

        /// <inheritdoc/>
        public override string ExecuteCommand(string type, string command)
        {
            // No command types are handled; every call returns an empty string.
            return "";
        }

        /// <summary>
        /// 添加表记录
        /// </summary>
        private void AddTableRecord(string tableName)
        {
            try
            {
                // The record holds one line per store Id, with its table names joined by commas,
                // such as "dt_a,dt_b".
                string allPath = Locations.Get("storeSolutionTables");
                Dictionary<string, string> dict = GetStoreInfo(allPath);
                string key = Config == null ? "" : Config.Id;
                if (dict.ContainsKey(key))
                {
                    string oldTables = dict[key];
                    // Names are compared after splitting, so "dt_a" is not taken as present just
                    // because "dt_ab" is listed.
                    if (!oldTables.Split(',').Contains(tableName))
                    {
                        dict[key] = oldTables + "," + tableName;
                    }
                }
                else
                    dict.Add(key, tableName);
                SetStoreInfo(allPath, dict);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 移除表记录
        /// </summary>
        /// <param name="tableNames">表名称集合</param>
        private void RemoveTableRecord(List<string> tableNames)
        {
            // Unlike AddTableRecord, errors here are not caught and reach the calling operation's
            // handler.
            string allPath = Locations.Get("storeSolutionTables");
            Dictionary<string, string> dict = GetStoreInfo(allPath);
            string key = Config == null ? "" : Config.Id;
            if (dict.ContainsKey(key))
            {
                string oldTables = dict[key];
                // Filters out the given names; when none remain, the Id's line is removed instead
                // of kept empty.
                oldTables = string.Join(",", oldTables.Split(',').Where(t => !tableNames.Contains(t)));
                if (oldTables.Length == 0)
                    dict.Remove(key);
                else
                    dict[key] = oldTables;
                SetStoreInfo(allPath, dict);
            }
        }

        /// <summary>
        /// 获取表记录
        /// </summary>
        private List<string> GetTableRecord()
        {
            string allPath = Locations.Get("storeSolutionTables");
            Dictionary<string, string> dict = GetStoreInfo(allPath);
            string key = Config == null ? "" : Config.Id;
            // An Id with no line gives an empty list.
            if (dict.ContainsKey(key))
                return new List<string>(dict[key].Split(","));
            else
                return new List<string>();
        }

        /// <summary>
        /// 从文件中获取存储信息
        /// </summary>
        /// <param name="file">文件路径</param>
        private Dictionary<string, string> GetStoreInfo(string file)
        {
            // A missing file gives an empty dictionary.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (File.Exists(file))
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    while (!sr.EndOfStream)
                    {
                        string? line = sr.ReadLine();
                        if (line != null)
                        {
                            string[] arr = line.Split('\t');
                            // Lines without exactly one tab are skipped, and a repeated key makes
                            // Dictionary.Add throw.
                            if (arr.Length == 2)
                                dict.Add(arr[0], arr[1]);
                        }
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// 将存储信息写入文本
        /// </summary>
        /// <param name="file">文件路径</param>
        /// <param name="dict">记录列表</param>
        private void SetStoreInfo(string file, Dictionary<string, string> dict)
        {
            // Rewrites the whole file from the dictionary, replacing its previous contents.
            using (StreamWriter sw = new StreamWriter(file))
            {
                foreach (var v in dict)
                {
                    sw.WriteLine($"{v.Key}\t{v.Value}");
                }
            }
        }

        #endregion
    }
}
