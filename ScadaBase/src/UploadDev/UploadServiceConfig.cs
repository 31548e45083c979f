/*
 * Settings for one upload service; the drive base classes read UploadInterval and RecvWaitTime as
 * milliseconds, and ChangeTrigger turns on change-driven sending.
 */
using ScadaBase.Common;

namespace ScadaBase.UploadDev
{
    public class UploadServiceConfig : ConfigBase
    {
        public int UploadInterval { get; set; }
        public int RecvWaitTime { get; set; }
        public string Link { get; set; } = "";
        public string Drive { get; set; } = "";
        public bool ChangeTrigger { get; set; }
    }
}
