/*
 * Resolves a key of the form device name, dot, factor name into the matching device in a list and
 * the index of the named factor on that device. The key is split at its first dot, names are
 * compared exactly, and the first matching device and factor win.
 */
using ScadaBase.AcquireDev;

namespace ScadaBase.Tools
{
    public static class DeviceFactorKey
    {
        /// <summary>
        /// Outputs stay null and -1 when the list is null, the key has no dot or no device matches;
        /// a matching device without the factor gives the device with index -1. A null key throws
        /// inside the try and the exception is swallowed. Example: "Pump1.Temp.Avg" splits into
        /// device "Pump1" and factor "Temp.Avg".
        /// </summary>
        public static void ParseKey(List<Device> devices, string key, out Device? device, out int factorIndex)
        {
            device = null;
            factorIndex = -1;

            try
            {
                if (devices == null)
                {
                    return;
                }

                int pos = key.IndexOf('.');
                if (pos == -1)
                {
                    return;
                }

                string deviceName = key.Substring(0, pos);
                string factorName = key.Substring(pos + 1);

                foreach (Device dev in devices)
                {
                    if (dev.Config.Name == deviceName)
                    {
                        device = dev;
                        break;
                    }
                }

                if (device == null)
                {
                    return;
                }

                for (int i = 0; i < device.Factors.Count; i++)
                {
                    if (device.Factors[i].Config.Name == factorName)
                    {
                        factorIndex = i;
                        break;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
