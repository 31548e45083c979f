/*
 * Keeps factor values in a static dictionary keyed by factor key, so every instance in the process
 * shares it. Control writes a value both to the chosen factor and to the dictionary. Initialize
 * copies stored values back into matching factors. AcquireData only marks the device normal, so
 * values change only through Control.
 */
using ScadaBase.AcquireDev;
using ScadaBase.AcquireDrive;
using ScadaBase.Common;
using ScadaBase.Interact;
using System;
using System.Collections.Generic;

namespace AcquireDrives
{
    /// <summary>
    /// 记忆采集服务（基于缓存存储历史值的非实时数据）
    /// </summary>
    public class MemoryAcquireDrive : AcquireDriveBase
    {
        /// <summary>
        /// 历史数据
        /// </summary>
        static Dictionary<string, string> HistoryValues = new Dictionary<string, string>();
        /// <summary>
        /// 初始化采集数据
        /// </summary>
        protected override void Initialize()
        {
            foreach (Factor fc in CurrentDevice.Factors)
            {
                // Factors whose key has no stored entry keep their current OriginValue.
                if (HistoryValues.ContainsKey(fc.Key))
                {
                    fc.OriginValue = HistoryValues[fc.Key];
                }
            }
        }

        /// <summary>
        /// 采集数据
        /// </summary>
        protected override void AcquireData()
        {
            CurrentDevice.State = DeviceState.Normal;
        }

        /// <summary>
        /// 辅助控制
        /// </summary>
        /// <param name="factorIndex"></param>
        /// <param name="value"></param>
        public override void Control(int factorIndex, string value, Action<ControlResult> response)
        {
            CurrentDevice.Factors[factorIndex].OriginValue = value;
            string fcKey = CurrentDevice.Factors[factorIndex].Key;
            // Updates an existing key or adds a new one, so the last value written for each key
            // wins.
            if (HistoryValues.ContainsKey(fcKey))
            {
                HistoryValues[fcKey] = value;
            }
            else
            {
                HistoryValues.Add(fcKey, value);
            }
            // Success is reported once both the factor and the dictionary hold the new value.
            response.Invoke(ControlResult.Success);
        }
    }
}
