/*
 * Base for upload drives. The public Initialize stores the logger, link, upload service, device
 * list and control callback once, then runs the subclass's own setup. Upload is the per-cycle
 * entry point: it checks initialization and the enable flag before calling the subclass's
 * UploadData. The fields start with default objects that the first Initialize call replaces.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using ScadaBase.Log;
using ScadaBase.UploadDev;

namespace ScadaBase.UploadDrive
{
    public abstract class UploadDriveBase
    {
        protected LinkBase CurrentLink = new DefaultLink();
        protected UploadService CurrentUploadService = new UploadService(new UploadServiceConfig());
        protected List<Device> AllDevices = new List<Device>();
        protected Action<string, string, Action<ControlResult>> ControlDevice = (_, _, _) => { };
        private bool IsInitialized = false;
        protected ILogger? Logger;

        protected abstract void Initialize();
        protected abstract void UploadData();

        public void Initialize(ILogger logger, LinkBase link, UploadService uploadService, List<Device> devices, Action<string, string, Action<ControlResult>> control)
        {
            // Later calls are ignored, so the dependencies cannot be swapped after the first call.
            if (!IsInitialized)
            {
                IsInitialized = true;
                Logger = logger;
                CurrentLink = link;
                CurrentUploadService = uploadService;
                AllDevices = devices;
                ControlDevice = control;
                Initialize();
            }
        }

        public void Upload()
        {
            if (!IsInitialized)
            {
                return;
            }

            // A disabled service is marked Disable and skips the cycle; once it is enabled again,
            // the next call moves it to Idle before uploading.
            if (!CurrentUploadService.IsEnable)
            {
                CurrentUploadService.State = DeviceState.Disable;
                return;
            }

            if (CurrentUploadService.State == DeviceState.Disable)
            {
                CurrentUploadService.State = DeviceState.Idle;
            }

            UploadData();
        }

        public virtual void CleanUp()
        {
        }

        public virtual void ManualUpload(string content, Action<ControlResult> response)
        {
        }
    }
}
