using ScadaBase.AcquireDev;
using ScadaBase.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScadaBase.Store
{
    /// <summary>
    /// 存储基类
    /// </summary>
    public abstract class StoreBase
    {
        /// <summary>
        /// 当前存储日志
        /// </summary>
        public ILogger? Logger { get; private set; }

        /// <summary>
        /// 添加日志
        /// </summary>
        public void SetLogger(ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// 当前存储配置
        /// </summary>
        public StoreConfig? Config { get; private set; }

        /// <summary>
        /// 添加配置
        /// </summary>
        public void SetConfig(StoreConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// 存储设备
        /// </summary>
        protected List<Device> Devices { get; set; } = new List<Device>();

        /// <summary>
        /// 设置设备
        /// </summary>
        public void SetDevices(List<Device> devices)
        {
            Devices = devices;
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        public bool Connected { get; protected set; }

        /// <summary>
        /// 打开连接
        /// </summary>
        protected abstract void Open();

        /// <summary>
        /// 关闭连接
        /// </summary>
        protected abstract void Close();

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize()
        {
            // IsReady is cleared first so that an exception during initialization leaves the store
            // disabled rather than in its previous state.
            IsReady = false;
            try
            {
                IsReady = InitializeStore();
            }
            catch (Exception ex)
            {
                Logger?.StoreLog(Config.Name, false, ex.Message);
            }
        }

        /// <summary>
        /// 执行存储
        /// </summary>
        public void Store()
        {
            // Store cycles are skipped until Initialize has succeeded.
            if (IsReady)
                DoStore();
        }

        /// <summary>
        /// 获取特定设备的存储记录数
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorNames">因子名称，多个用逗号隔开</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        public abstract int GetRecordNum(string deviceName, string factorNames, string beginTime, string endTime);

        /// <summary>
        /// 获取特定设备的存储数据
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorNames">因子名称，多个用逗号隔开</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="pageSize">每页条数</param>
        /// <param name="start">开始数</param>
        public abstract string GetRecordData(string deviceName, string factorNames, string beginTime, string endTime, string pageSize, string start);

        /// <summary>
        /// 获取特定设备的存储图表数据
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="factorNames">因子名称，多个用逗号隔开</param>
        /// <param name="beginTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        public abstract string GetChartData(string deviceName, string factorNames, string beginTime, string endTime);

        /// <summary>
        /// 执行操作
        /// </summary>
        /// <param name="operation">操作名称</param>
        public abstract bool ExecuteOperation(string operation);

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="type">命令类型</param>
        /// <param name="command">命令参数</param>
        public abstract string ExecuteCommand(string type, string command);

        #region 特定方法

        /// <summary>
        /// 初始化存储
        /// </summary>
        protected abstract bool InitializeStore();

        /// <summary>
        /// 执行存储
        /// </summary>
        protected abstract void DoStore();

        /// <summary>
        /// 毫秒表示维数的时间戳转换为时钟周期表示维数的时间戳
        /// </summary>
        /// <param name="timestamp">毫秒表示维数的时间戳</param>
        /// <returns>时钟周期表示维数的时间戳</returns>
        protected long TimestampToTicks(long timestamp)
        {
            // Converts milliseconds counted from this class's epoch back to DateTime ticks.
            // TicksToTimestamp is the exact inverse, apart from sub-millisecond truncation.
            return (timestamp + UTC_Offset) * TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// 时钟周期表示维数的时间戳转换为毫秒表示维数的时间戳
        /// </summary>
        /// <param name="ticks">时钟周期表示维数的时间戳</param>
        /// <returns>毫秒表示维数的时间戳</returns>
        protected long TicksToTimestamp(long ticks)
        {
            // Integer division drops sub-millisecond ticks, then the constant offset shifts the
            // count to this class's epoch.
            return ticks / TimeSpan.TicksPerMillisecond - UTC_Offset;
        }

        /// <summary>
        /// 当前的时间戳
        /// </summary>
        protected long TimeStamp
        {
            get
            {
                return TimeStamp2(DateTime.Now);
            }
        }

        /// <summary>
        /// 当前的时间字符串
        /// </summary>
        protected string TimeString
        {
            get
            {
                return TimeString2(DateTime.Now);
            }
        }

        /// <summary>
        /// 获取一个时间的时间戳
        /// </summary>
        /// <param name="time"></param>
        protected long TimeStamp2(DateTime time)
        {
            // Returns a stamp different from the last 100 issued: a time colliding with one of
            // them is bumped by 1 ms until it is free.
            long stamp = TicksToTimestamp(time.Ticks);
            // Example: three calls within the same millisecond t yield t, t+1 and t+2.
            while (prevTimestamps.Contains(stamp))
            {
                stamp++;
            }
            // prevTimestamps is a ring of 100 entries, so uniqueness holds only against the last
            // 100 stamps. The array is not locked, so concurrent callers could get the same stamp.
            prevTimestamps[prevIndex] = stamp;
            prevIndex++;
            if (prevIndex >= 100)
                prevIndex = 0;

            return stamp;
        }

        /// <summary>
        /// 获取一个时间的时间字符串
        /// </summary>
        /// <param name="time"></param>
        protected string TimeString2(DateTime time)
        {
            // Gives 24-hour local time to the second, for example "2020-01-02 13:04:05".
            return time.ToString(TIME_FORMAT);
        }

        /// <summary>
        /// 时间戳偏移（毫秒）
        /// </summary>
        private const long UTC_Offset = 62135625600000L;

        /// <summary>
        /// 时间格式
        /// </summary>
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// 存储准备
        /// </summary>
        private bool IsReady;

        /// <summary>
        /// 时间戳集合
        /// </summary>
        private long[] prevTimestamps = new long[100];

        /// <summary>
        /// 上次时间戳索引
        /// </summary>
        private int prevIndex = 0;

        #endregion
    }
}
