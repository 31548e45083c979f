namespace ScadaBase.AcquireDev
{
    /// <summary>
    /// 因子
    /// </summary>
    public class Factor
    {
        /// <summary>
        /// 原始值
        /// </summary>
        private string originValue = "";

        /// <summary>
        /// 实例化一个因子
        /// </summary>
        /// <param name="config">因子配置</param>
        /// <param name="device">所属设备</param>
        public Factor(FactorConfig config, Device device)
        {
            Config = config;
            Key = device.Config.Name + "." + config.Name;
        }

        /// <summary>
        /// 因子配置
        /// </summary>
        public FactorConfig Config { get; set; }

        /// <summary>
        /// 关键字（设备名.因子名）
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// 原始值，设置时同时更新传输值和数据时间，值变化时标记待存储
        /// </summary>
        public string OriginValue
        {
            get { return originValue; }
            set
            {
                if (originValue != value)
                {
                    TransferUpdateStore = true;
                }
                originValue = value;
                TransferValue = value;
                DataTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            }
        }

        /// <summary>
        /// 传输值
        /// </summary>
        public string TransferValue { get; private set; } = "";

        /// <summary>
        /// 传输值是否待存储
        /// </summary>
        public bool TransferUpdateStore { get; set; }

        /// <summary>
        /// 数据时间（yyyyMMddHHmmss）
        /// </summary>
        public string DataTime { get; private set; } = "";

        /// <summary>
        /// 内部数据
        /// </summary>
        public string InnerData { get; set; } = "";
    }
}
