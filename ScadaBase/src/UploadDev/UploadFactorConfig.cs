/*
 * Configuration that ties one uploaded value to an upload service, a device and a factor by their
 * config ids, plus a code string.
 */
using ScadaBase.Common;

namespace ScadaBase.UploadDev
{
    public class UploadFactorConfig : ConfigBase
    {
        public string UploadServiceConfigId { get; set; } = "";
        public string DeviceConfigId { get; set; } = "";
        public string FactorConfigId { get; set; } = "";
        public string Code { get; set; } = "";
    }
}
