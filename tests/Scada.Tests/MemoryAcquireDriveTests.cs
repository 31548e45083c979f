/*
 * Checks that a value written through Control on one MemoryAcquireDrive comes back in a later,
 * separate drive whose device has factors with the same names.
 */
using AcquireDrives;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using Xunit;

namespace Scada.Tests
{
    public class MemoryAcquireDriveTests
    {
        [Fact]
        public void ControlledValuesAreRestoredToFactorsWithTheSameKeys()
        {
            var first = new MemoryAcquireDrive();
            var device = Run.NewDevice("memory", 0, 0, 0, Run.Factor("pump"), Run.Factor("valve"));
            first.Initialize(null!, new DefaultLink(), device);
            ControlResult? result = null;

            // Writes 3.5 to factor index 0, pump; valve is never written.
            first.Control(0, "3.5", r => result = r);
            first.Acquire();

            Assert.Equal(ControlResult.Success, result);
            Assert.Equal(DeviceState.Normal, device.State);
            var second = new MemoryAcquireDrive();
            var restored = Run.NewDevice("memory", 0, 0, 0, Run.Factor("pump"), Run.Factor("valve"));
            second.Initialize(null!, new DefaultLink(), restored);
            // Only pump gets the controlled value back and valve stays empty, so restoring goes
            // factor by factor.
            Assert.Equal("3.5", restored.Factors[0].OriginValue);
            Assert.Equal("", restored.Factors[1].OriginValue);
        }
    }
}
