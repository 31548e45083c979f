/*
 * Drives a counting MiddlewareDriveBase subclass to check that Handle does nothing until
 * Initialize has run, and that a second Initialize is ignored.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Interact;
using ScadaBase.Middleware;
using ScadaBase.UploadDev;
using Xunit;

namespace Scada.Tests
{
    public class MiddlewareTests
    {
        private class TestMiddleware : MiddlewareDriveBase
        {
            public int Initialized, Handled;

            public List<Device> Devices => AllDevices;

            protected override void Initialize() => Initialized++;

            protected override void HandleData() => Handled++;
        }

        [Fact]
        public void HandleWaitsForInitializeWhichTakesEffectOnce()
        {
            var middleware = new TestMiddleware();
            var devices = new List<Device>();
            Action<string, string, Action<ControlResult>> none = (name, data, reply) => { };

            // Called before Initialize; the final count of one shows this call does not reach
            // HandleData.
            middleware.Handle();
            middleware.Initialize(null!, new Middleware(new MiddlewareConfig()), devices, new List<UploadService>(), none, none);
            // A second call with a different device list; Assert.Same below shows the first list
            // is kept.
            middleware.Initialize(null!, new Middleware(new MiddlewareConfig()), new List<Device>(), new List<UploadService>(), none, none);
            middleware.Handle();

            Assert.Equal(1, middleware.Initialized);
            Assert.Equal(1, middleware.Handled);
            Assert.Same(devices, middleware.Devices);
        }
    }
}
