/*
 * Runs request–reply exchanges with a device over a link that can carry packets from other
 * senders. Acquire passes queue acquisition packets, and the link's sent callback records which
 * action is awaiting a reply. Received fragments build up in CurrentData until ReceiveCompleted
 * accepts them or RecvWaitTime passes since the link's last send. Acquisition results go to
 * HandleAcquireResult, while control requests wait in a FIFO queue and are settled in order as
 * control exchanges finish. Subclasses call CycleCompleted to pause sending and DelaySetState to
 * report failures only after repeats.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using System;
using System.Collections.Concurrent;

namespace ScadaBase.AcquireDrive
{
    /// <summary>
    /// 快速请求应答采集驱动基类
    /// </summary>
    public abstract class QuickRequestReplyAcquireDriveBase : AcquireDriveBase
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
        private long CycleWaitTime;

        /// <summary>
        /// 是否需要应答
        /// </summary>
        protected bool NeedControlReply = true;

        /// <summary>
        /// 当前数据
        /// </summary>
        private LinkData CurrentData = new LinkData();

        /// <summary>
        /// 当前动作
        /// </summary>
        private AcquireAction CurrentAction = AcquireAction.NON;

        /// <summary>
        /// 控制队列
        /// </summary>
        private ConcurrentQueue<ControlInfo> ControlQueue = new ConcurrentQueue<ControlInfo>();

        /// <summary>
        /// 是否正在等待发送
        /// </summary>
        private bool WaitingSend = false;

        /// <summary>
        /// 处理中的已接收数据
        /// </summary>
        private bool HandlingReceivedData = false;

        /// <summary>
        /// 采集状态
        /// </summary>
        protected AcquireState CurrentAcquireState = AcquireState.Connected;

        /// <summary>
        /// 循环开始等待时间
        /// </summary>
        private long CycleBeginWaitTime;

        /// <summary>
        /// 指令需要回复
        /// </summary>
        private bool CommandNeedReply;

        /// <summary>
        /// 状态错误次数
        /// </summary>
        private int StateErrorTimes = 0;
        #endregion


        #region 虚函数

        /// <summary>
        /// 是否可以采集
        /// </summary>
        protected abstract bool NeedAcquire();

        /// <summary>
        /// 获取采集指令
        /// </summary>
        protected abstract void GetAcquireCommand(out LinkData cmd, out bool needReply);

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
        /// 接收完成
        /// </summary>
        protected abstract bool ReceiveCompleted(LinkData recv);

        /// <summary>
        /// 处理采集结果
        /// </summary>
        protected abstract void HandleAcquireResult(LinkData recv, bool noReply);

        /// <summary>
        /// 处理控制结果
        /// </summary>
        protected abstract void HandleControlResult(ControlInfo info, LinkData recv);
        #endregion


        #region 公共函数

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void Initialize()
        {
            // 初始化成员
            try
            {
                DeviceConfig conf = CurrentDevice.Config;
                // Millisecond settings become ticks at 10,000 per millisecond; AcquireInterval
                // serves both as the forward offset of each queued acquisition packet and as its
                // wait time.
                AcquireInterval = conf.AcquireInterval * TimeSpan.TicksPerMillisecond;
                RecvWaitTime = conf.RecvWaitTime * TimeSpan.TicksPerMillisecond;
                CycleWaitTime = conf.CycleWaitTime * TimeSpan.TicksPerMillisecond;
                // The sent callback sets CurrentAction, which HandleReceivedData needs before it
                // processes anything, so both handlers are registered before the hooks run.
                CurrentLink.AddDataSentHandler(HandleDataSent);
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
            // Buffered data is processed first so that receive timeouts fire even when no new
            // bytes arrive, because the receive callback runs only on incoming data.
            try
            {
                // 接收数据
                HandleReceivedData();

                // 发送采集数据
                if (!WaitingSend && CurrentAction != AcquireAction.ACQ)
                {
                    // Reaching here means no acquisition packet is queued and no acquisition reply
                    // is pending; when NeedAcquire is false, the device is marked NoAcquire
                    // instead.
                    if (NeedAcquire())
                    {
                        // In NormalWait or ReconnectWait, nothing is sent until CycleWaitTime
                        // ticks have passed since CycleCompleted. Ending a wait only changes the
                        // state, so the packet is queued on a later pass. Any other state, such as
                        // Connected or Start, sends.
                        if (CurrentAcquireState == AcquireState.NormalWait)
                        {
                            // 循环等待中
                            if (DateTime.Now.Ticks - CycleBeginWaitTime > CycleWaitTime)
                            {
                                // 循环等待结束
                                CurrentAcquireState = AcquireState.Connected;
                            }
                        }
                        else if (CurrentAcquireState == AcquireState.ReconnectWait)
                        {
                            // 循环等待中
                            if (DateTime.Now.Ticks - CycleBeginWaitTime > CycleWaitTime)
                            {
                                // 循环等待结束
                                CurrentAcquireState = AcquireState.Start;
                            }
                        }
                        else
                        {
                            // WaitingSend is set before the packet is queued so the next pass does
                            // not queue a second one; HandleDataSent clears it when this packet is
                            // sent.
                            WaitingSend = true;
                            GetAcquireCommand(out LinkData cmd, out bool needReply);
                            CommandNeedReply = needReply;
                            // The packet is dated AcquireInterval ticks ahead of now, for example
                            // 10,000,000 ticks for a 1000 ms interval, so under SendPacket
                            // ordering it compares after earlier-dated packets, including control
                            // packets.
                            SendPacket packet = new SendPacket(CurrentDevice.Config.Name, AcquireAction.ACQ, cmd, DateTime.Now.Ticks + AcquireInterval, AcquireInterval);
                            CurrentLink.AddPacket(packet);
                        }
                    }
                    else
                    {
                        CurrentDevice.State = DeviceState.NoAcquire;
                    }
                }

                // 触发发送
                CurrentLink.TriggerSend();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.ACQ, DataFlowDir.Send, false, "Acquire data error: " + ex.Message);
            }
        }

        /// <summary>
        /// 采集循环结束
        /// </summary>
        protected void CycleCompleted(bool error)
        {
            // Subclasses call this when a batch ends. The timestamp starts the CycleWaitTime
            // pause, after which an error cycle resumes in Start and a normal one in Connected.
            CycleBeginWaitTime = DateTime.Now.Ticks;
            if (error)
            {
                CurrentAcquireState = AcquireState.ReconnectWait;
            }
            else
            {
                CurrentAcquireState = AcquireState.NormalWait;
            }
        }

        /// <summary>
        /// 控制
        /// </summary>
        public override void Control(int factorIndex, string value, Action<ControlResult> response)
        {
            try
            {
                if (CanControl(factorIndex))
                {
                    if (ValueValid(factorIndex, value))
                    {
                        // The ControlInfo is queued before its packet so an entry is waiting when
                        // the exchange finishes; entries are taken oldest first.
                        ControlQueue.Enqueue(new ControlInfo(factorIndex, value, response));
                        // SendTime is set 1000 seconds in the past, earlier than any acquisition
                        // packet created here, so control packets compare ahead of them under
                        // SendPacket ordering.
                        SendPacket packet = new SendPacket(CurrentDevice.Config.Name, AcquireAction.CTL, GetControlCommand(factorIndex, value), DateTime.Now.Ticks - TimeSpan.TicksPerSecond * 1000, AcquireInterval);
                        CurrentLink.AddPacket(packet);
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
                // Errors are logged, and the response is not invoked here.
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.CTL, DataFlowDir.Send, false, "Control error: " + ex.Message);
            }
        }
        #endregion


        #region 事件触发

        /// <summary>
        /// 处理数据发送
        /// </summary>
        public void HandleDataSent(SendPacket packet)
        {
            // Packets from other senders on the same link are ignored; they are matched by device
            // name.
            if (packet.Sender != CurrentDevice.Config.Name)
            {
                return;
            }
            // Clearing the buffer on send keeps bytes received before this request out of its
            // reply; CurrentAction records which kind of reply is now expected.
            CurrentData = new LinkData();
            CurrentAction = packet.Action;
            if (CurrentAction == AcquireAction.ACQ)
            {
                // Only an acquisition send releases WaitingSend, which lets the next acquisition
                // be queued once this exchange ends.
                WaitingSend = false;
            }
            Logger?.Detail(packet.Sender, packet.Action, DataFlowDir.Send, true, packet.Data.ToString());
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
                    // Fragments are appended and then checked at once, while a disabled device
                    // discards everything buffered.
                    CurrentData += recv;
                    HandleReceivedData();
                }
                else
                {
                    CurrentData = new LinkData();
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, false, "Receive data error: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理已接收的数据
        /// </summary>
        private void HandleReceivedData()
        {
            // NON means no exchange is awaiting a reply, so data arriving then stays in
            // CurrentData unprocessed until the next send clears it.
            if (CurrentAction == AcquireAction.NON)
            {
                return;
            }

            // Guards against reentry, since this runs from both the polling pass and the receive
            // callback.
            if (HandlingReceivedData)
            {
                return;
            }
            HandlingReceivedData = true;

            try
            {
                if (CurrentAction == AcquireAction.ACQ)
                {
                    // An acquisition has three outcomes. A complete reply is delivered at once,
                    // and an incomplete one is delivered as it is once RecvWaitTime expires. When
                    // IsSuccess is false, the timeout reports a missing reply.
                    if (CurrentData.IsSuccess)
                    {
                        if (ReceiveCompleted(CurrentData))
                        {
                            // Updating LastRecvTime and setting IsIdle hand the link back for the
                            // next packet, and clearing the buffer lets the next exchange start
                            // empty.
                            CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                            Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, true, CurrentData.ToString());
                            HandleAcquireResult(CurrentData, false);
                            CurrentAction = AcquireAction.NON;
                            CurrentLink.IsIdle = true;
                            CurrentData = new LinkData();
                        }
                        else
                        {
                            if (TimeToReceive())
                            {
                                // 接收数据已经发生超时
                                CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                                Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, true, CurrentData.ToString());
                                // A partial reply is still passed with noReply false, which leaves
                                // the subclass to decide whether it is usable.
                                HandleAcquireResult(CurrentData, false);
                                CurrentAction = AcquireAction.NON;
                                CurrentLink.IsIdle = true;
                                CurrentData = new LinkData();
                            }
                        }
                    }
                    else
                    {
                        if (TimeToReceive())
                        {
                            // 没收到回答
                            CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                            bool noReply = false;
                            // Only commands flagged as needing a reply count as failures; on the
                            // fourth consecutive miss, for example, DelaySetState sets NoReply.
                            if (CommandNeedReply)
                            {
                                DelaySetState(DeviceState.NoReply);
                                Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Hand, false, "No reply");
                                noReply = true;
                            }
                            HandleAcquireResult(CurrentData, noReply);
                            CurrentAction = AcquireAction.NON;
                            CurrentLink.IsIdle = true;
                            CurrentData = new LinkData();
                        }
                    }
                }
                else
                {
                    // Control exchanges follow the same three outcomes, but each is paired with
                    // the oldest queued ControlInfo; when the queue is empty, the exchange closes
                    // without a callback.
                    if (CurrentData.IsSuccess)
                    {
                        if (ReceiveCompleted(CurrentData))
                        {
                            CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                            Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, true, CurrentData.ToString());
                            ControlQueue.TryDequeue(out ControlInfo? info);
                            if (info != null)
                            {
                                // With NeedControlReply, the subclass judges the reply; otherwise
                                // Success is reported regardless of content.
                                if (NeedControlReply)
                                {
                                    HandleControlResult(info, CurrentData);
                                }
                                else
                                {
                                    info.Response.Invoke(ControlResult.Success);
                                }
                            }
                            CurrentAction = AcquireAction.NON;
                            CurrentLink.IsIdle = true;
                            CurrentData = new LinkData();
                        }
                        else
                        {
                            if (TimeToReceive())
                            {
                                // 接收数据已经发生超时
                                CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                                Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, true, CurrentData.ToString());
                                ControlQueue.TryDequeue(out ControlInfo? info);
                                if (info != null)
                                {
                                    if (NeedControlReply)
                                    {
                                        HandleControlResult(info, CurrentData);
                                    }
                                    else
                                    {
                                        info.Response.Invoke(ControlResult.Success);
                                    }
                                }
                                CurrentAction = AcquireAction.NON;
                                CurrentLink.IsIdle = true;
                                CurrentData = new LinkData();
                            }
                        }
                    }
                    else
                    {
                        if (TimeToReceive())
                        {
                            // 没收到回答
                            CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                            ControlQueue.TryDequeue(out ControlInfo? info);
                            if (info != null)
                            {
                                // When no reply arrives in time, RecvFail is reported only if a
                                // reply is required.
                                if (NeedControlReply)
                                {
                                    info.Response.Invoke(ControlResult.RecvFail);
                                }
                                else
                                {
                                    info.Response.Invoke(ControlResult.Success);
                                }
                            }
                            CurrentAction = AcquireAction.NON;
                            CurrentLink.IsIdle = true;
                            CurrentData = new LinkData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception, the exchange is dropped with the same reset as a normal
                // finish, so the link is not left busy and the next acquisition can proceed.
                Logger?.Detail(CurrentDevice.Config.Name, CurrentAction, DataFlowDir.Recv, false, "Handle received data error: " + ex.Message);
                CurrentAction = AcquireAction.NON;
                CurrentLink.IsIdle = true;
                CurrentData = new LinkData();
            }

            // The guard is reset after the try block so it is released on both the normal and the
            // failed paths.
            HandlingReceivedData = false;
        }

        /// <summary>
        /// 延迟设置状态
        /// </summary>
        protected void DelaySetState(DeviceState state)
        {
            // Success applies at once and resets the counter. Any other state applies only once
            // more than three failures have built up, so the first three calls are absorbed and
            // the fourth and later ones set it. The counter is shared across all failure states.
            if (state == DeviceState.Success)
            {
                CurrentDevice.State = state;
                StateErrorTimes = 0;
            }
            else
            {
                StateErrorTimes++;
                if (StateErrorTimes > 3)
                {
                    CurrentDevice.State = state;
                }
            }
        }

        /// <summary>
        /// 读取时间是否到达
        /// </summary>
        private bool TimeToReceive()
        {
            // 上次发送时间
            if (CurrentLink.LastSendTime == -1L)
            {
                // 还没发送过
                return false;
            }

            // 发送等待时间
            if (DateTime.Now.Ticks - CurrentLink.LastSendTime >= RecvWaitTime)
            {
                // A LastSendTime of -1 means the link has not sent yet, so there is no timeout.
                // Otherwise the wait times out once RecvWaitTime ticks have passed since the
                // link's last send; 500 ms, for example, is 5,000,000 ticks.
                return true;
            }

            return false;
        }
        #endregion
    }
}
