/*
 * Pairs one upload factor's configuration with the acquisition factor whose value it carries; the
 * constructor leaves that factor unset.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Common;

namespace ScadaBase.UploadDev
{
    public class UploadFactor
    {
        public UploadFactor(UploadFactorConfig config)
        {
            Config = config;
        }

        public UploadFactorConfig Config { get; set; }
        public Factor DeviceFactor { get; set; }
    }
}
