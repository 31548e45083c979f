namespace ScadaBase.Common
{
    /// <summary>
    /// 键值
    /// </summary>
    public class KeyValue
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public KeyValue(string _k, string _v)
        {
            // The short member names k and v are the key and value names stored in the More list.
            k = _k;
            v = _v;
        }


        /// <summary>
        /// 键
        /// </summary>
        public string k { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string v { get; set; }
    }
}
