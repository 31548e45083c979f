/*
 * Base for configuration objects that hold an identifier, a name and a list of extra key-value
 * items. GetMore reads an item converted to a requested type, falling back to a default, and
 * SetMore adds or overwrites one.
 */
using System;
using System.Collections.Generic;

namespace ScadaBase.Common
{
    /// <summary>
    /// 配置基类
    /// </summary>
    public abstract class ConfigBase
    {
        /// <summary>
        /// 标识
        /// </summary>
        public string Id { get; set; } = "";

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// 其它配置项
        /// </summary>
        public List<KeyValue> More { get; set; } = new List<KeyValue>();


        /// <summary>
        /// 获取配置项
        /// </summary>
        public T GetMore<T>(string key, T defaultValue)
        {
            // Keys must match exactly, and the first match wins if a key appears more than once.
            KeyValue? kv = More.Find(p => p.k == key);
            if (kv != null)
            {
                string str = kv.v;
                if (typeof(T) == typeof(string))
                {
                    return (T)(object)str;
                }
                // Conversion uses Convert, so text that does not parse, such as "abc" for int,
                // throws instead of returning the default. A type other than string, int, double,
                // byte or bool returns the default even when the key exists.
                if (typeof(T) == typeof(int))
                {
                    return (T)(object)Convert.ToInt32(str);
                }
                if (typeof(T) == typeof(double))
                {
                    return (T)(object)Convert.ToDouble(str);
                }
                if (typeof(T) == typeof(byte))
                {
                    return (T)(object)Convert.ToByte(str);
                }
                if (typeof(T) == typeof(bool))
                {
                    return (T)(object)Convert.ToBoolean(str);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 设置配置项
        /// </summary>
        public void SetMore(string key, string value)
        {
            int n = More.FindIndex(p => p.k == key);
            if (n != -1)
            {
                More[n].v = value;
            }
            else
            {
                More.Add(new KeyValue(key, value));
            }
        }
    }
}
