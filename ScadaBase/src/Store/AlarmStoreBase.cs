using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Log;

namespace ScadaBase.Store;

/// <summary>
/// 报警存储对象
/// </summary>
public abstract class AlarmStoreBase
{
    #region Property

    /// <summary>
    /// 日志
    /// </summary>
    public ILogger Logger { get; private set; }

    /// <summary>
    /// 报警列表
    /// </summary>
    protected List<Alarm> Alarms { get; set; } = new List<Alarm>();

    /// <summary>
    /// 配置文件
    /// </summary>
    public AlarmStoreConfig Config { get; private set; }

    /// <summary>
    /// 是否准备好
    /// </summary>
    private bool IsReady;

    /// <summary>
    /// 是否连接存储对象
    /// </summary>
    public bool Connected { get; protected set; }

    #endregion Property

    #region Common

    /// <summary>
    /// 设置日志
    /// </summary>
    /// <param name="logger"></param>
    public void SetLogger(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// 设置配置文件
    /// </summary>
    /// <param name="config"></param>
    public void SetConfig(AlarmStoreConfig config)
    {
        Config = config;
    }

    /// <summary>
    /// 设置报警文件
    /// </summary>
    /// <param name="alarms"></param>
    public void SetAlarms(List<Alarm> alarms)
    {
        Alarms = alarms;
    }

    /// <summary>
    /// 连接报警列表
    /// </summary>
    protected abstract void Open();

    /// <summary>
    /// 结束连接报警列表
    /// </summary>
    protected abstract void Close();

    /// <summary>
    /// 初始化
    /// </summary>
    public void Initialize()
    {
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
    /// 初始化数据库
    /// </summary>
    /// <returns></returns>
    protected abstract bool InitializeStore();

    /// <summary>
    /// 存储
    /// </summary>
    public void Store()
    {
        if (!IsReady)
        {
            return;
        }

        DoStore();
    }

    /// <summary>
    /// 存储数据
    /// </summary>
    protected abstract void DoStore();

    #endregion Common

    #region Query

    /// <summary>
    /// 获取报警数量
    /// </summary>
    /// <param name="beginTime"></param>
    /// <param name="endTime"></param>
    /// <returns></returns>
    public abstract int GetAlarmNum(string beginTime, string endTime);

    /// <summary>
    /// 获取报警数据
    /// </summary>
    /// <param name="beginTime"></param>
    /// <param name="endTime"></param>
    /// <param name="pageSize"></param>
    /// <param name="start"></param>
    /// <returns></returns>
    public abstract string GetAlarmData(string beginTime, string endTime, string pageSize, string start);

    /// <summary>
    /// 执行操作
    /// </summary>
    /// <param name="operation"></param>
    /// <returns></returns>
    public abstract bool ExecuteOperation(string operation);

    #endregion Query

    #region Util

    /// <summary>
    /// 表名
    /// </summary>
    protected string AlarmTableName => "alarm_record";

    /// <summary>
    /// 测试时间戳
    /// </summary>
    private long prevTimestamp;

    /// <summary>
    /// 测试时间戳
    /// </summary>
    protected long TimeStamp
    {
        get
        {
            var timeStamp = TicksToTimestamp(DateTime.Now.Ticks);
            if (timeStamp <= prevTimestamp)
            {
                timeStamp = prevTimestamp + 1;
            }
            prevTimestamp = timeStamp;
            return timeStamp;
        }
    }

    /// <summary>
    /// 时间字符
    /// </summary>
    protected string TimeString => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// .net会计算到0001年1月1日0点0分0秒开始到现在的总时间作为ticks存储，我们可以/10000换算成Linux端对应的时间戳。
    /// 其中0001年1月1日0点0分0秒为.net时间戳的起始点，Linux时间戳起始点为1970年1月1日0点0分0秒
    /// </summary>
    /// <param name="timestamp"></param>
    /// <returns></returns>
    protected long TimestampToTicks(long timestamp)
    {
        // The offset is in milliseconds from year 1 to the epoch, and one millisecond is 10000
        // ticks. It is the inverse of TicksToTimestamp.
        return (timestamp + 62135625600000) * TimeSpan.TicksPerMillisecond;
    }

    /// <summary>
    /// .net会计算到0001年1月1日0点0分0秒开始到现在的总时间作为ticks存储，我们可以/10000换算成Linux端对应的时间戳。
    /// 其中0001年1月1日0点0分0秒为.net时间戳的起始点，Linux时间戳起始点为1970年1月1日0点0分0秒
    /// </summary>
    /// <param name="ticks"></param>
    /// <returns></returns>
    protected long TicksToTimestamp(long ticks)
    {
        return ticks / TimeSpan.TicksPerMillisecond - 62135625600000;
    }

    #endregion Util
}

#region Config

/// <summary>
/// 报警数据存储配置文件
/// </summary>
public class AlarmStoreConfig : ConfigBase
{
    /// <summary>
    /// 存储驱动
    /// </summary>
    public string StoreDrive { get; set; } = "";

    /// <summary>
    /// 数据库连接字符串
    /// </summary>
    public string ConnStr { get; set; } = "";
}

#endregion Config
