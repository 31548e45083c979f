using ScadaBase.Common;

namespace ScadaBase.AcquireDev
{
    /// <summary>
    /// 采集设备配置
    /// </summary>
    public class DeviceConfig : ConfigBase
    {
        /// <summary>
        /// 采集间隔（毫秒）
        /// </summary>
        public int AcquireInterval { get; set; }

        /// <summary>
        /// 接收等待时间（毫秒）
        /// </summary>
        public int RecvWaitTime { get; set; }

        /// <summary>
        /// 循环等待时间（毫秒）
        /// </summary>
        public int CycleWaitTime { get; set; }
    }
}
