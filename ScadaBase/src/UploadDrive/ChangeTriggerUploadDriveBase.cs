/*
 * Uploads only the factor values that changed since they were last seen. On each cycle, every
 * linked factor's transfer value is compared with a per-key history, the subclass builds one data
 * object from the changed factors, and that object is sent directly over the link. Received data
 * is logged and passed to the subclass while the service is enabled. The change scan writes the
 * history and the error path removes entries from it, so values that failed to send count as
 * changed on the next cycle.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using ScadaBase.UploadDev;

namespace ScadaBase.UploadDrive
{
    [Obsolete]
    public abstract class ChangeTriggerUploadDriveBase : UploadDriveBase
    {
        /// <summary>
        /// Last value seen for each factor key. An entry is added or updated as soon as a change is
        /// detected, before sending; UploadFactor removes the entries again if building or sending
        /// throws.
        /// </summary>
        private Dictionary<string, string> HistoryValueDict = new Dictionary<string, string>();

        protected abstract LinkData GetUploadData(List<UploadFactor> uploadFactors, List<Factor> deviceFactors);
        protected abstract void HandleReceivedData(LinkData recv);

        protected override void Initialize()
        {
            try
            {
                // The handler is registered before the subclass hooks run, so an exception in a
                // hook still leaves receive handling in place; an error during registration skips
                // both hooks.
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
            try
            {
                List<UploadFactor> changeFactors = new List<UploadFactor>();
                List<Factor> changeDeviceFactors = new List<Factor>();

                foreach (UploadFactor uploadFactor in CurrentUploadService.UploadFactors)
                {
                    if (uploadFactor.DeviceFactor != null)
                    {
                        string key = uploadFactor.DeviceFactor.Key;
                        string value = uploadFactor.DeviceFactor.TransferValue;
                        // Empty values and values starting with '@' are neither recorded nor
                        // uploaded and leave any earlier history entry unchanged. Example: if the
                        // history holds "12", a reading of "12" is skipped, while "13" replaces
                        // the entry and is uploaded.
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
                    UploadFactor(changeFactors, changeDeviceFactors);
                }

                // Success is set even when nothing changed or the data built was not
                // successful; an error in UploadFactor is passed on and sets DataError.
                CurrentUploadService.State = DeviceState.Success;
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload error: {ex.Message}");
                CurrentUploadService.State = DeviceState.DataError;
            }
        }

        private void UploadFactor(List<UploadFactor> uploadFactors, List<Factor> deviceFactors)
        {
            try
            {
                LinkData uploadData = GetUploadData(uploadFactors, deviceFactors);
                // A data object that is not successful is dropped without logging; its factors
                // stay in the history, so those values are not offered again until they change.
                if (uploadData.IsSuccess)
                {
                    Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, true, uploadData.ToString());
                    CurrentLink.Send(uploadData);
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Send, false, $"Upload factor error: {ex.Message}");
                // The values were not sent, so they are taken out of the history and count as
                // changed again on the next cycle.
                foreach (Factor factor in deviceFactors)
                {
                    HistoryValueDict.Remove(factor.Key);
                }
                throw;
            }
        }

        private void HandleDataReceived(LinkData recv)
        {
            try
            {
                // Data that arrives while the service is disabled is dropped without logging.
                if (CurrentUploadService.IsEnable)
                {
                    Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Recv, true, recv.ToString());
                    HandleReceivedData(recv);
                }
            }
            catch (Exception ex)
            {
                Logger?.Detail(CurrentUploadService.Config.Name, AcquireAction.UPD, DataFlowDir.Recv, false, $"Receive data error: {ex.Message}");
            }
        }
    }
}
