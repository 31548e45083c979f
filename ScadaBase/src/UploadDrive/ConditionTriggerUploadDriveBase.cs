/*
 * Runs a timed request and response cycle over a shared link: at most once per upload interval,
 * the subclass is asked for a command, which is queued on the link as a packet before sending is
 * triggered. The link's sent callback marks the command as in flight, and received chunks are
 * collected in a buffer. Once the receive wait time has passed since the link's last send, the
 * buffer goes to the subclass as the result, or as a missing reply. Data that arrives while no
 * command is in flight is treated as a control command, and all these paths share the action, the
 * buffer and the waiting flags.
 */
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;

namespace ScadaBase.UploadDrive
{
    [Obsolete]
    public abstract class ConditionTriggerUploadDriveBase : UploadDriveBase
    {
        protected bool NeedControlReply = true;
        private long UploadInterval = 0;
        private long RecvWaitTime = 0;
        private long LastUploadTime = 0;
        private AcquireAction CurrentAction = AcquireAction.NON;
        private LinkData CurrentData = new LinkData();
        /// <summary>
        /// True from queuing a packet until the link reports that packet as sent, so no second
        /// command is queued in between.
        /// </summary>
        private bool WaitingSend = false;
        /// <summary>
        /// Guards HandleReceivedData against re-entry, so a nested call returns at once instead of
        /// processing the same buffer twice.
        /// </summary>
        private bool HandlingReceivedData = false;
        private bool CommandNeedReply = false;

        protected abstract void GetUploadCommand(out LinkData cmd, out bool needReply);
        protected abstract void HandleUploadResult(LinkData recv, bool noReply);
        protected abstract void HandleControlCommand(LinkData recv);

        protected override void Initialize()
        {
            try
            {
                var config = CurrentUploadService.Config;
                // Both settings are converted from milliseconds to DateTime ticks; for example,
                // 500 ms becomes 5,000,000 ticks.
                RecvWaitTime = config.RecvWaitTime * TimeSpan.TicksPerMillisecond;
                UploadInterval = config.UploadInterval * TimeSpan.TicksPerMillisecond;
                CurrentLink.AddDataSentHandler(HandleDataSent);
                CurrentLink.AddDataReceivedHandler(HandleDataReceived);

                InitializeConfig();
                InitializeOther();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Init, false, $"Initialize error: {ex.Message}");
            }
        }

        protected virtual void InitializeConfig()
        {
        }

        protected virtual void InitializeOther()
        {
        }

        protected override void UploadData()
        {
            long nowTime = DateTime.Now.Ticks;
            // A cycle runs only when more than the interval has passed. Because LastUploadTime
            // starts at 0, the first call always runs.
            if (nowTime - LastUploadTime <= UploadInterval)
            {
                return;
            }

            // The time is stored before the work, so a cycle that throws still waits a full
            // interval before the next one.
            LastUploadTime = nowTime;

            try
            {
                // The buffer is polled first, because a reply whose wait time has run out with no
                // new bytes arriving is only resolved here.
                HandleReceivedData();
                if (!WaitingSend && CurrentAction != AcquireAction.UPD)
                {
                    LinkData uploadData;
                    bool needReply;
                    GetUploadCommand(out uploadData, out needReply);
                    if (uploadData.IsSuccess)
                    {
                        WaitingSend = true;
                        CommandNeedReply = needReply;
                        SendPacket packet = new SendPacket(CurrentUploadService.Config.Name, AcquireAction.UPD, uploadData, DateTime.Now.Ticks);
                        CurrentLink.AddPacket(packet);

                    }
                }
                // Sending is triggered on every cycle, whether or not this service queued
                // anything.
                CurrentLink.TriggerSend();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload error: {ex.Message}");
            }
        }

        /// <summary>
        /// The link calls this for every sent packet; packets from other senders on the same link
        /// are ignored by comparing the sender with this service's name.
        /// </summary>
        public void HandleDataSent(SendPacket packet)
        {
            if (packet.Sender != CurrentUploadService.Config.Name)
            {
                return;
            }

            // Clears the buffer so that only data received after this send counts as the reply.
            CurrentData = new LinkData();
            CurrentAction = packet.Action;
            if (CurrentAction == AcquireAction.UPD)
            {
                WaitingSend = false;
            }
            Logger?.Detail(packet.Sender, packet.Action, DataFlowDir.Send, true, packet.Data.ToString());

            // When no reply is expected, the cycle ends at once and the link is marked idle;
            // otherwise the action stays UPD until HandleReceivedData resolves it.
            if (!CommandNeedReply)
            {
                CurrentAction = AcquireAction.NON;
                CurrentLink.IsIdle = true;
                CurrentData = new LinkData();
            }
        }

        private void HandleDataReceived(LinkData recv)
        {
            try
            {
                if (CurrentUploadService.IsEnable)
                {
                    // Each received chunk is added to the buffer, so the reply is judged on
                    // everything received since the send.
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
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Recv, false, $"Receive data error: {ex.Message}");
            }
        }

        private void HandleReceivedData()
        {
            if (HandlingReceivedData)
            {
                return;
            }

            HandlingReceivedData = true;
            try
            {
                // With no command in flight, a successful buffer is handled as a control command;
                // an unsuccessful one is kept and combined with the next chunk.
                if (CurrentAction == AcquireAction.NON)
                {
                    if (CurrentData.IsSuccess)
                    {
                        HandleControlCommand(CurrentData);
                        CurrentData = new LinkData();
                    }
                }
                else if (CurrentAction == AcquireAction.UPD)
                {
                    // The reply is judged only after RecvWaitTime has passed since the link's last
                    // send; before that, the buffer keeps growing.
                    if (TimeToReceive())
                    {
                        CurrentLink.LastRecvTime = DateTime.Now.Ticks;
                        Logger?.Detail(CurrentUploadService.Config.Name, CurrentAction, DataFlowDir.Recv, true, CurrentData.ToString());

                        bool noReply = false;
                        // A reply counts as missing only when one was expected and the buffer is
                        // not successful; the result hook runs in both cases.
                        if (CommandNeedReply && !CurrentData.IsSuccess)
                        {
                            CurrentUploadService.State = DeviceState.NoReply;
                            Logger?.Detail(CurrentUploadService.Config.Name, CurrentAction, DataFlowDir.Hand, false, "No reply");
                            noReply = true;
                        }

                        HandleUploadResult(CurrentData, noReply);

                        CurrentAction = AcquireAction.NON;
                        CurrentLink.IsIdle = true;
                        CurrentData = new LinkData();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, CurrentAction, DataFlowDir.Recv, false, $"Handle received data error: {ex.Message}");
                // An error ends an in-flight upload and frees the link; an error while handling a
                // control command only drops the buffer.
                if (CurrentAction == AcquireAction.UPD)
                {
                    CurrentAction = AcquireAction.NON;
                    CurrentLink.IsIdle = true;
                }
                CurrentData = new LinkData();
            }
            HandlingReceivedData = false;
        }

        private bool TimeToReceive()
        {
            // A LastSendTime of -1 never counts as ready.
            if (CurrentLink.LastSendTime == -1)
            {
                return false;
            }

            if (DateTime.Now.Ticks - CurrentLink.LastSendTime < RecvWaitTime)
            {
                return false;
            }

            return true;
        }
    }
}
