/*
 * Drives devices where sending and receiving are decoupled. Each Acquire pass sends at most once
 * per configured interval through HandleSendData, while received data arrives on its own through a
 * link callback and goes to HandleReceivedData without being paired to a request. Initialize
 * converts the configured millisecond times into ticks, registers the receive callback, then runs
 * the config, command and other hooks in that order.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using System;

namespace ScadaBase.AcquireDrive
{
    /// <summary>
    /// 隔离发送接收采集驱动基类
    /// </summary>
    public abstract class IsolateSendRecvAcquireDriveBase : AcquireDriveBase
    {
        #region 变量

        /// <summary>
        /// 采集间隔
        /// </summary>
        private long AcquireInterval;

        /// <summary>
        /// 接收等待时间，数据采集后等待接收响应的最大时间
        /// </summary>
        private long RecvWaitTime;

        /// <summary>
        /// 实例化循环等待时间，一批数据处理完成后，等待下一批开始前的时间
        /// </summary>
        protected long CycleWaitTime;

        /// <summary>
        /// 上次发送时间
        /// </summary>
        private long LastSendTime;
        #endregion


        #region 虚函数

        /// <summary>
        /// 发送数据
        /// </summary>
        protected abstract void HandleSendData(long nowTicks);

        /// <summary>
        /// 接收数据
        /// </summary>
        protected abstract void HandleReceivedData(LinkData recv);
        #endregion


        #region 公共函数

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                // 初始化
                DeviceConfig conf = CurrentDevice.Config;
                // Config values are in milliseconds; one millisecond is 10,000 ticks, so an
                // AcquireInterval of 1000 becomes 10,000,000 ticks, which is compared against
                // DateTime.Now.Ticks.
                AcquireInterval = conf.AcquireInterval * TimeSpan.TicksPerMillisecond;
                RecvWaitTime = conf.RecvWaitTime * TimeSpan.TicksPerMillisecond;
                CycleWaitTime = conf.CycleWaitTime * TimeSpan.TicksPerMillisecond;
                // The handler is registered before the hooks run, so if a hook throws, the handler
                // stays registered and the remaining hooks are skipped; the exception is only
                // logged.
                CurrentLink.AddDataReceivedHandler(HandleDataReceived);
                InitializeConfig();
                InitializeCommand();
                InitializeOther();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Init, false, "Initialize error: " + ex.Message);
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected virtual void InitializeConfig()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected virtual void InitializeCommand()
        {
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected virtual void InitializeOther()
        {
        }

        /// <summary>
        /// 采集数据
        /// </summary>
        protected override void AcquireData()
        {
            long now = DateTime.Now.Ticks;
            // LastSendTime starts at 0, so the first call always sends; later calls send only once
            // AcquireInterval ticks have passed since the last send.
            if (now - LastSendTime < AcquireInterval)
            {
                return;
            }
            // The time is recorded before HandleSendData runs, so a send that throws still counts,
            // and the next attempt waits a full interval.
            LastSendTime = now;
            try
            {
                HandleSendData(now);
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Send, false, "Acquire data error: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理数据接收
        /// </summary>
        private void HandleDataReceived(LinkData recv)
        {
            try
            {
                if (CurrentDevice.IsEnable)
                {
                    Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Recv, true, recv.ToString());
                    HandleReceivedData(recv);
                }
                else
                {
                    // While the device is disabled, received data is dropped and only the state is
                    // updated.
                    CurrentDevice.State = DeviceState.Disable;
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Recv, false, "Receive data error: " + ex.Message);
            }
        }
        #endregion


    }
}
