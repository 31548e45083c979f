/*
 * Store base that writes factor values when they change, keeping them in one table and leaving the
 * database work to subclasses. DoStore collects every factor marked for storage whose change flag
 * is set, clears the flag, and hands keys, values and times to InsertTableData in one call. The
 * query methods open a connection, call the matching abstract query with the first requested
 * factor name and close again, returning -1 or an empty string on failure. ExecuteOperation maps
 * operation names to private helpers that follow the same open, work, close pattern.
 */
using ScadaBase.Tools.Code;
using System;
using System.Collections.Generic;

namespace ScadaBase.Store
{
    /// <summary>
    /// 变化触发存储
    /// </summary>
    public abstract class ChangeTriggerStoreBase : StoreBase
    {
        /// <summary>
        /// 创建表结构
        /// </summary>
        protected abstract void CreateTableStructure();

        /// <summary>
        /// 插入表数据
        /// </summary>
        /// <param name="keys">编号集合</param>
        /// <param name="values">数值集合</param>
        /// <param name="times">时间集合</param>
        protected abstract void InsertTableData(List<string> keys, List<string> values, List<DateTime> times);

        /// <summary>
        /// 获取特定因子的存储记录数
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorName">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        protected abstract int FactorRecordNum(string deviceName, string factorName, string beginTime, string endTime);

        /// <summary>
        /// 获取特定因子的存储记录数据
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorName">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="start">开始数</param>
        protected abstract string FactorQueryData(string deviceName, string factorName, string beginTime, string endTime, string pageSize, string start);

        /// <summary>
        /// 获取特定因子的存储图表数据
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorName">因子名称</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        protected abstract string FactorChartData(string deviceName, string factorName, string beginTime, string endTime);

        /// <summary>
        /// 清除表数据
        /// </summary>
        protected abstract void ClearTableData();

        /// <summary>
        /// 数据表名称
        /// </summary>
        protected string TableName => "realtime_data";

        /// <summary>
        /// 数据时间类型
        /// </summary>
        protected string DatatimeType = "store";

        /// <summary>
        /// 初始化存储
        /// </summary>
        protected override bool InitializeStore()
        {
            // Without a config nothing is read, and the store is reported as not ready.
            if (Config == null)
                return false;
            // Read from the extra settings with "store" as the default, and kept in a protected
            // field for subclasses.
            DatatimeType = Config.GetMore("datatimeType", "store");

            Open();
            // A failed connection is logged and returns false without calling Close.
            if (!Connected)
            {
                Logger?.StoreLog(Config.Name, false, "Fail to connect");
                return false;
            }

            try
            {
                // Any exception from table creation is swallowed and reported as false; the
                // connection is closed on both paths.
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
                List<string> keys = new List<string>();
                List<string> values = new List<string>();
                List<DateTime> times = new List<DateTime>();
                // The flag is cleared as each value is taken, so a change is written once. If the
                // insert or the connection later fails, those values are not collected again
                // unless the flag is set anew.
                foreach (var device in Devices)
                {
                    foreach (var factor in device.Factors)
                    {
                        if (factor.Config.Store)
                        {
                            if (factor.TransferUpdateStore)
                            {
                                factor.TransferUpdateStore = false;
                                keys.Add(factor.Key);
                                values.Add(factor.TransferValue);
                                // Times come from each factor's DataTime string, so the three
                                // lists stay aligned index by index.
                                times.Add(factor.DataTime.StringToDateTime());
                            }
                        }
                    }
                }

                // No connection is opened when nothing changed.
                if (keys.Count == 0)
                    return;

                Open();
                // Returns without closing when the connection did not come up.
                if (!Connected)
                    return;

                try
                {
                    // Insert errors are logged here so that Close still runs afterwards.
                    InsertTableData(keys, values, times);
                }
                catch (Exception ex)
                {
                    Logger?.StoreLog(Config.Name, false, ex.Message);
                }

                Close();
            }
            catch (Exception ex)
            {
                // Errors outside the insert, such as while reading factors or opening, are logged
                // here.
                Logger?.StoreLog(Config.Name, false, ex.Message);
            }
        }

        /// <inheritdoc/>
        public override int GetRecordNum(string deviceName, string factorNames, string beginTime, string endTime)
        {
            try
            {
                Open();
                if (!Connected)
                    return -1;

                // Only the first name in a comma-separated list is queried: "temp,flow" becomes
                // "temp".
                var index = factorNames.IndexOf(',');
                string factorName;
                if (index == -1)
                    factorName = factorNames;
                else
                    factorName = factorNames.Substring(0, index);

                // The count comes from FactorRecordNum for that single factor, and the connection
                // is closed before returning.
                int num = FactorRecordNum(deviceName, factorName, beginTime, endTime);
                Close();
                return num;
            }
            catch (Exception ex)
            {
                // Config may be null here, since these methods do not check it first. The
                // connection is closed only if it was opened.
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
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

                var index = factorNames.IndexOf(',');
                string factorName;
                if (index == -1)
                    factorName = factorNames;
                else
                    factorName = factorNames.Substring(0, index);

                // pageSize and start are passed through as strings, without parsing here.
                string json = FactorQueryData(deviceName, factorName, beginTime, endTime, pageSize, start);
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

                var index = factorNames.IndexOf(',');
                string factorName;
                if (index == -1)
                    factorName = factorNames;
                else
                    factorName = factorNames.Substring(0, index);

                string json = FactorChartData(deviceName, factorName, beginTime, endTime);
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
            // Each request is logged before it is dispatched, provided a config exists.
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
            // Reports whether Open managed to connect; the connection is closed either way.
            try
            {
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
            return true;
        }

        /// <summary>
        /// 清除数据
        /// </summary>
        private bool ClearData()
        {
            // Returns false without clearing when the connection fails; otherwise it returns true
            // only if ClearTableData did not throw.
            Open();
            if (!Connected)
                return false;

            bool ret = false;
            try
            {
                ClearTableData();
                ret = true;
            }
            catch (Exception ex)
            {
                if (Config != null)
                    Logger?.StoreLog(Config.Name, false, ex.Message);
            }

            // Close runs whether or not clearing threw.
            Close();
            return ret;
        }

        /// <summary>
        /// 重建表
        /// </summary>
        private bool RebuildTable()
        {
            // Performs the same steps as ClearData, clearing the table through ClearTableData.
            Open();
            if (!Connected)
                return false;

            bool ret = false;
            try
            {
                ClearTableData();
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
    }
}
