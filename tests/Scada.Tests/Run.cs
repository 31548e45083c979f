/*
 * Static helpers the tests use to build a device with its factors in one call, build factor
 * configs from key/value pairs, and poll a step until a condition holds.
 */
using ScadaBase.AcquireDev;

namespace Scada.Tests
{
    /// <summary>
    /// 像宿主一样建立设备并定时采集
    /// </summary>
    public static class Run
    {
        public static Device NewDevice(string name, int acquireInterval, int recvWaitTime, int cycleWaitTime, params FactorConfig[] factors)
        {
            Device device = new Device(new DeviceConfig { Name = name, AcquireInterval = acquireInterval, RecvWaitTime = recvWaitTime, CycleWaitTime = cycleWaitTime });
            foreach (FactorConfig factor in factors)
            {
                device.Factors.Add(new Factor(factor, device));
            }
            return device;
        }

        public static FactorConfig Factor(string name, params string[] more)
        {
            // Every factor built here has Store set, which the store tests use to tell stored
            // factors from a plain FactorConfig.
            FactorConfig config = new FactorConfig { Name = name, Store = true };
            // Reads more as key/value pairs; a trailing key without a value is ignored.
            for (int i = 0; i + 1 < more.Length; i += 2)
            {
                config.SetMore(more[i], more[i + 1]);
            }
            return config;
        }

        /// <summary>
        /// 每5毫秒执行一次（采集或上传），直到条件成立或超时
        /// </summary>
        public static bool Until(Action step, Func<bool> done, int milliseconds = 5000)
        {
            // Runs step before each check, so a condition met by the first step returns true at
            // once; a zero or negative time never runs step and returns false.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                step();
                if (done())
                {
                    return true;
                }
                Thread.Sleep(5);
            }
            return false;
        }
    }
}
