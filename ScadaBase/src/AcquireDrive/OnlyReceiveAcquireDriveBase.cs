/*
 * Handles devices that report data on their own. Incoming link data is logged and passed to
 * HandleReceivedData, and the software sends only when a control is requested. Control validates
 * the factor and value and sends the command. It then either answers Success at once or, when
 * NeedControlReply is set, keeps one pending control. The next received frame or a timeout,
 * checked on each Acquire pass, settles that pending control.
 */
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using System;

namespace ScadaBase.AcquireDrive
{
    /// <summary>
    /// 只接收采集驱动基类
    /// 数据由设备主动上报
    /// 软件不需要发送数据
    /// </summary>
    public abstract class OnlyReceiveAcquireDriveBase : AcquireDriveBase
    {
        #region 变量

        /// <summary>
        /// 是否需要控制回复
        /// </summary>
        protected bool NeedControlReply = false;

        /// <summary>
        /// 回复超时时间
        /// </summary>
        protected long ReplyTimeout;

        /// <summary>
        /// 当前控制
        /// </summary>
        private ControlInfo? CurrentControl = null;

        /// <summary>
        /// 控制回复时间
        /// </summary>
        private long ControlReplyTime;
        #endregion


        #region 虚函数

        /// <summary>
        /// 控制可行性
        /// </summary>
        protected abstract bool CanControl(int factorIndex);

        /// <summary>
        /// 值可用性
        /// </summary>
        protected abstract bool ValueValid(int factorIndex, string value);

        /// <summary>
        /// 获取控制指令
        /// </summary>
        protected abstract LinkData GetControlCommand(int factorIndex, string value);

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
            // 初始化
            try
            {
                // Registration comes before the hooks, so it stays in place even if
                // InitializeConfig or InitializeOther throws; any exception is logged and not
                // rethrown.
                CurrentLink.AddDataReceivedHandler(HandleDataReceived);
                InitializeConfig();
                InitializeOther();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Init, false, "Initialize error: " + ex.Message);
            }
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        protected virtual void InitializeConfig()
        {
        }

        /// <summary>
        /// 初始化其它
        /// </summary>
        protected virtual void InitializeOther()
        {
        }

        /// <summary>
        /// 采集数据
        /// </summary>
        protected override void AcquireData()
        {
            // Acquisition sends nothing here; each pass only checks whether a pending control
            // reply has expired, so timeout precision depends on how often Acquire is called.
            if (NeedControlReply && CurrentControl != null)
            {
                if (DateTime.Now.Ticks > ControlReplyTime)
                {
                    CurrentControl.Response.Invoke(ControlResult.Timeout);
                    CurrentControl = null;
                }
            }
        }

        /// <summary>
        /// 控制
        /// </summary>
        public override void Control(int factorIndex, string value, Action<ControlResult> response)
        {
            // 检查参数
            try
            {
                if (CanControl(factorIndex))
                {
                    if (ValueValid(factorIndex, value))
                    {
                        if (NeedControlReply)
                        {
                            // Only one pending control is tracked, and a new control replaces any
                            // that is still waiting. It is stored before sending, so a reply that
                            // arrives during Send can be matched to it.
                            CurrentControl = new ControlInfo(factorIndex, value, response);
                            // ReplyTimeout is in milliseconds; for example, 3000 gives a deadline
                            // 30,000,000 ticks after now.
                            ControlReplyTime = DateTime.Now.Ticks + (ReplyTimeout * TimeSpan.TicksPerMillisecond);
                        }

                        // 发送
                        LinkData cmd = GetControlCommand(factorIndex, value);
                        Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.CTL, DataFlowDir.Send, true, cmd.ToString());
                        CurrentLink.Send(cmd);
                        // Without a reply requirement, Success only means the command was handed
                        // to the link.
                        if (!NeedControlReply)
                        {
                            response.Invoke(ControlResult.Success);
                        }
                    }
                    else
                    {
                        response.Invoke(ControlResult.Invalid);
                    }
                }
                else
                {
                    response.Invoke(ControlResult.Unable);
                }
            }
            catch (Exception ex)
            {
                // If a check or the send throws, the error is logged and the response is not
                // invoked here; a control already stored as pending is still settled by a reply or
                // a timeout.
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.CTL, DataFlowDir.Send, false, "Control error: " + ex.Message);
            }
        }
        #endregion


        #region 事件触发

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
                    // While a control is pending, the next received frame is taken as its reply,
                    // whatever its content, and is not passed to HandleReceivedData.
                    if (NeedControlReply && CurrentControl != null)
                    {
                        HandleControlReply(recv, CurrentControl.Response);
                        CurrentControl = null;
                    }
                    else
                    {
                        HandleReceivedData(recv);
                    }
                }
                else
                {
                    CurrentDevice.State = DeviceState.Disable;
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Recv, false, "Receive data error: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理控制回复
        /// </summary>
        protected virtual void HandleControlReply(LinkData recv, Action<ControlResult> response)
        {
            // The default treats any reply as success; override it to inspect the reply.
            response.Invoke(ControlResult.Success);
        }
        #endregion


    }
}
