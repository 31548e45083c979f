using ScadaBase.Common;

namespace ScadaBase.AcquireDev
{
    /// <summary>
    /// 采集设备
    /// </summary>
    public class Device
    {
        /// <summary>
        /// 实例化一个采集设备
        /// </summary>
        /// <param name="config">设备配置</param>
        public Device(DeviceConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// 设备配置
        /// </summary>
        public DeviceConfig Config { get; set; }

        /// <summary>
        /// 因子列表
        /// </summary>
        public List<Factor> Factors { get; set; } = new List<Factor>();

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnable { get; set; } = true;

        /// <summary>
        /// 设备状态
        /// </summary>
        public DeviceState State { get; set; }
    }
}
