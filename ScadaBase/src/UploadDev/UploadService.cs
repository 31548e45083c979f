/*
 * Holds one upload service's configuration, its upload factors, its enable flag and its state.
 * Each of the two setters raises its matching Changed flag only when the new value differs from
 * the old one. Nothing in this class clears those flags, so they stay set until code outside it
 * resets them.
 */
using ScadaBase.Common;

namespace ScadaBase.UploadDev
{
    public class UploadService
    {
        private bool isEnable = true;
        private DeviceState state;

        public List<UploadFactor> UploadFactors { get; set; } = new List<UploadFactor>();

        public UploadService(UploadServiceConfig config)
        {
            Config = config;
        }

        public UploadServiceConfig Config { get; set; }

        public bool IsEnable
        {
            get { return isEnable; }
            set
            {
                if (isEnable != value)
                {
                    isEnable = value;
                    EnableChanged = true;
                }
            }
        }

        public bool EnableChanged { get; set; } = false;

        public DeviceState State
        {
            get { return state; }
            set
            {
                if (state != value)
                {
                    state = value;
                    StateChanged = true;
                }
            }
        }

        public bool StateChanged { get; set; } = false;
    }
}
