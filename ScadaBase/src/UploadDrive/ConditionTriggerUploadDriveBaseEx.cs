/*
 * Extends the timed request and response cycle with an optional change-triggered pass. When the
 * service config sets ChangeTrigger, each call first compares every linked factor's transfer value
 * with a history. If any value changed and no command is pending, the subclass is asked for a
 * command that covers only those factors, and the command is queued. The timed pass then runs as
 * in the plain variant, at most once per upload interval, and asks for a general command. Both
 * passes share one slot, so only one command waits to be sent or awaits a reply at any moment.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using ScadaBase.UploadDev;

namespace ScadaBase.UploadDrive
{
    public abstract class ConditionTriggerUploadDriveBaseEx : UploadDriveBase
    {
        protected bool NeedControlReply = true;
        private long UploadInterval = 0;
        private long RecvWaitTime = 0;
        private long LastUploadTime = 0;
        private AcquireAction CurrentAction = AcquireAction.NON;
        private LinkData CurrentData = new LinkData();
        private bool WaitingSend = false;
        private bool HandlingReceivedData = false;
        private bool CommandNeedReply = false;

        protected abstract void GetUploadCommand(out LinkData cmd, out bool needReply);
        /// <summary>
        /// The change pass calls this with only the changed factors; the two lists run in parallel,
        /// index for index.
        /// </summary>
        protected abstract void GetUploadCommand(List<UploadFactor> uploadFactors, List<Factor> deviceFactors, out LinkData cmd, out bool needReply);
        protected abstract void HandleUploadResult(LinkData recv, bool noReply);
        protected abstract void HandleControlCommand(LinkData recv);
        /// <summary>
        /// Last value recorded for each factor key by the change pass. An entry is written when a
        /// change is detected, even if no successful command is built afterwards, so that value is
        /// not offered again until it changes.
        /// </summary>
        private Dictionary<string, string> HistoryValueDict = new Dictionary<string, string>();

        protected override void Initialize()
        {
            try
            {
                UploadServiceConfig config = CurrentUploadService.Config;
                // Both settings are converted from milliseconds to ticks; for example, 200 ms
                // becomes 2,000,000 ticks.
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
            // With no config there is no work at all.
            if (CurrentUploadService.Config == null)
            {
                return;
            }

            // The change pass runs on every call and is not limited by the upload interval. It is
            // skipped entirely while a command waits or is in flight; because the history is not
            // touched then, those changes are picked up on a later call.
            if (CurrentUploadService.Config.ChangeTrigger)
            {
                try
                {
                    // Polled first so that an expired reply frees the slot before the change scan
                    // checks it.
                    HandleReceivedData();
                    if (!WaitingSend && CurrentAction != AcquireAction.UPD)
                    {
                        List<UploadFactor> changeFactors = new List<UploadFactor>();
                        List<Factor> changeDeviceFactors = new List<Factor>();

                        foreach (UploadFactor uploadFactor in CurrentUploadService.UploadFactors)
                        {
                            if (uploadFactor.DeviceFactor != null)
                            {
                                string key = uploadFactor.DeviceFactor.Key;
                                string value = uploadFactor.DeviceFactor.TransferValue;
                                // Example: a factor whose readings go "5", "@x", "5" is uploaded
                                // once, since the '@' reading is skipped and the second "5"
                                // matches the history.
                                if (!string.IsNullOrEmpty(value) && !value.StartsWith('@'))
                                {
                                    if (!HistoryValueDict.ContainsKey(key))
                                    {
                                        HistoryValueDict.Add(key, value);
                                        changeFactors.Add(uploadFactor);
                                        changeDeviceFactors.Add(uploadFactor.DeviceFactor);
                                    }
                                    else
                                    {
                                        if (HistoryValueDict[key] != value)
                                        {
                                            HistoryValueDict[key] = value;
                                            changeFactors.Add(uploadFactor);
                                            changeDeviceFactors.Add(uploadFactor.DeviceFactor);
                                        }
                                    }
                                }
                            }
                        }

                        if (changeFactors.Count > 0)
                        {
                            LinkData uploadData;
                            bool needReply;
                            // If this throws, the history already holds the new values, so they
                            // are not offered again until they change.
                            GetUploadCommand(changeFactors, changeDeviceFactors, out uploadData, out needReply);
                            if (uploadData.IsSuccess)
                            {
                                // Setting WaitingSend here makes the timed pass below skip its own
                                // command on the same call.
                                WaitingSend = true;
                                CommandNeedReply = needReply;
                                SendPacket packet = new SendPacket(CurrentUploadService.Config.Name, AcquireAction.UPD, uploadData, DateTime.Now.Ticks);
                                CurrentLink.AddPacket(packet);
                            }
                        }
                    }

                    CurrentLink.TriggerSend();
                }
                catch (Exception ex)
                {
                    Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload error: {ex.Message}");
                }
            }

            // Interval check as in the timed variant: the first call runs, and later ones run only
            // after more than UploadInterval ticks.
            long nowTime = DateTime.Now.Ticks;
            if (nowTime - LastUploadTime <= UploadInterval)
            {
                return;
            }

            // The time is stored before the work, so a failing cycle still waits a full interval.
            LastUploadTime = nowTime;

            try
            {
                // Polled again because the change pass may have queued and sent a command on this
                // same call.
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
                CurrentLink.TriggerSend();
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload error: {ex.Message}");
            }
        }

        /// <summary>
        /// The link calls this for every sent packet; only packets whose sender matches this
        /// service's name are handled.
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

            // When no reply is expected, the cycle ends here and the link is marked idle;
            // otherwise the action stays UPD until the wait time expires.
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
                    // Each chunk is added to the buffer, so the reply is judged on everything
                    // received since the send.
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
                // With no command in flight, a successful buffer is a control command; an
                // unsuccessful one is kept for the next chunk.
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
                    // send.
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
                // An error ends an in-flight upload and frees the link; otherwise only the buffer
                // is dropped.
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
