/*
 * Serves a link in two ways. Incoming data is logged and handed to the subclass, which may answer
 * through a callback that sends any successful reply at once. In addition, at most once per upload
 * interval, an optional payload from the subclass is sent unprompted. Nothing here waits for
 * replies, so no in-flight state is kept.
 */
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;

namespace ScadaBase.UploadDrive
{
    public abstract class RequestTriggerUploadDriveBase : UploadDriveBase
    {
        private long UploadInterval = 0;
        private long LastUploadTime = 0;

        protected abstract void GetReplyData(LinkData recv, Action<LinkData> reply);

        protected override void Initialize()
        {
            try
            {
                var config = CurrentUploadService.Config;
                // Milliseconds are converted to ticks; for example, 1000 ms becomes 10,000,000
                // ticks.
                UploadInterval = config.UploadInterval * TimeSpan.TicksPerMillisecond;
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
            // Runs only when more than the interval has passed; since LastUploadTime starts at 0,
            // the first call runs.
            if (nowTime - LastUploadTime > UploadInterval)
            {
                LastUploadTime = nowTime;
                try
                {
                    // The default GetUploadData returns null, so a subclass that does not override
                    // it only answers incoming requests.
                    LinkData uploadData = GetUploadData();
                    if (uploadData != null && uploadData.IsSuccess)
                    {
                        Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, true, uploadData.ToString());
                        CurrentLink.Send(uploadData);
                    }
                    // The state becomes Success after every cycle that does not throw, including
                    // cycles with nothing to send; a thrown error leaves the state unchanged.
                    CurrentUploadService.State = DeviceState.Success;
                }
                catch (Exception ex)
                {
                    Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload error: {ex.Message}");
                }
            }
        }

        private void HandleDataReceived(LinkData recv)
        {
            try
            {
                if (CurrentUploadService.IsEnable)
                {
                    Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Recv, true, recv.ToString());
                    // The subclass decides whether and how often to call the reply callback; each
                    // call sends the data only if it is successful.
                    GetReplyData(recv, data =>
                    {
                        if (data.IsSuccess)
                        {
                            Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, true, data.ToString());
                            CurrentLink.Send(data);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Recv, false, $"Receive data error: {ex.Message}");
            }
        }

        /// <summary>
        /// Override this to supply periodic data; null or unsuccessful data is not sent.
        /// </summary>
        protected virtual LinkData? GetUploadData()
        {
            return null;
        }
    }
}
