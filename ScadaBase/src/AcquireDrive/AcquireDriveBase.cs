/*
 * Provides the shared lifecycle for acquisition drivers: a one-time public Initialize stores the
 * logger, link and device, then calls the subclass's parameterless Initialize. Acquire checks
 * initialization and the device's enable flag on each polling pass before calling the subclass's
 * AcquireData. Control is left to subclasses, and CleanUp is an empty hook.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using ScadaBase.Log;
using System;

namespace ScadaBase.AcquireDrive
{
    /// <summary>
    /// 采集驱动基类
    /// </summary>
    public abstract class AcquireDriveBase
    {
        #region 变量

        /// <summary>
        /// 当前链路
        /// </summary>
        protected LinkBase CurrentLink = new DefaultLink();

        /// <summary>
        /// 当前设备
        /// </summary>
        protected Device CurrentDevice = new Device(new DeviceConfig());

        /// <summary>
        /// 是否已初始化
        /// </summary>
        private bool IsInitialized = false;

        /// <summary>
        /// 日志器
        /// </summary>
        protected ILogger? Logger;
        #endregion


        #region 抽象函数

        /// <summary>
        /// 初始化
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// 采集数据
        /// </summary>
        protected abstract void AcquireData();

        /// <summary>
        /// 控制
        /// </summary>
        public abstract void Control(int factorIndex, string value, Action<ControlResult> response);
        #endregion


        #region 公共函数

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize(ILogger logger, LinkBase link, Device device)
        {
            // Only the first call takes effect; later calls are ignored, even with a different
            // link or device.
            if (!IsInitialized)
            {
                IsInitialized = true;
                // The fields are assigned before the subclass hook runs, because the hooks read
                // CurrentDevice.Config and register handlers on CurrentLink.
                Logger = logger;
                CurrentLink = link;
                CurrentDevice = device;
                Initialize();
            }
        }

        /// <summary>
        /// 采集
        /// </summary>
        public void Acquire()
        {
            if (!IsInitialized)
            {
                return;
            }

            // A disabled device is marked Disable and skipped without calling AcquireData.
            if (!CurrentDevice.IsEnable)
            {
                CurrentDevice.State = DeviceState.Disable;
                return;
            }

            // Re-enabling a device moves it from Disable back to Idle before acquisition resumes.
            if (CurrentDevice.State == DeviceState.Disable)
            {
                CurrentDevice.State = DeviceState.Idle;
            }

            AcquireData();
        }

        /// <summary>
        /// 清理
        /// </summary>
        public virtual void CleanUp()
        {
        }
        #endregion
    }
}
