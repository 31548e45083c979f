#pragma warning disable CS0612
using ScadaBase.AcquireDev;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using ScadaBase.UploadDev;
using ScadaBase.UploadDrive;
using Xunit;

namespace Scada.Tests
{
    public class UploadTests
    {
        private class RequestUpload : RequestTriggerUploadDriveBase
        {
            /// <summary>
            /// Answers each request with AA followed by the first received byte.
            /// </summary>
            protected override void GetReplyData(LinkData recv, Action<LinkData> reply) => reply(new LinkData(new byte[] { 0xAA, recv.BytesData![0] }));
            protected override LinkData? GetUploadData() => new LinkData(new byte[] { 0x55 });
        }

        private class ChangeUpload : ChangeTriggerUploadDriveBase
        {
            public List<string> Uploaded { get; } = new List<string>();
            public bool Throw;

            protected override LinkData GetUploadData(List<UploadFactor> uploadFactors, List<Factor> deviceFactors)
            {
                // Records the factors handed in as key=value before a possible throw, so a failed
                // attempt still shows up in Uploaded.
                Uploaded.Add(string.Join(",", deviceFactors.Select(f => f.Key + "=" + f.TransferValue)));
                if (Throw)
                {
                    throw new InvalidOperationException();
                }
                return new LinkData(new byte[] { 0x01 });
            }

            protected override void HandleReceivedData(LinkData recv) { }
        }

        private class ConditionUpload : ConditionTriggerUploadDriveBase
        {
            public List<(byte[]? Data, bool NoReply)> Results { get; } = new List<(byte[]?, bool)>();
            public List<byte[]> Commands { get; } = new List<byte[]>();
            public bool Throw;

            protected override void GetUploadCommand(out LinkData cmd, out bool needReply)
            {
                cmd = new LinkData(new byte[] { 0x10 });
                needReply = true;
            }

            protected override void HandleUploadResult(LinkData recv, bool noReply)
            {
                if (Throw)
                {
                    throw new InvalidOperationException();
                }
                Results.Add((recv.BytesData, noReply));
            }
            protected override void HandleControlCommand(LinkData recv) => Commands.Add(recv.BytesData!);
        }

        private class ConditionUploadEx : ConditionTriggerUploadDriveBaseEx
        {
            public List<string> Changed { get; } = new List<string>();

            protected override void GetUploadCommand(out LinkData cmd, out bool needReply)
            {
                cmd = new LinkData(new byte[] { 0x20 });
                needReply = false;
            }

            /// <summary>
            /// Records the TransferValue of each changed factor passed in; 0x30 marks change
            /// uploads in Sent and 0x20 the other command.
            /// </summary>
            protected override void GetUploadCommand(List<UploadFactor> uploadFactors, List<Factor> deviceFactors, out LinkData cmd, out bool needReply)
            {
                Changed.AddRange(deviceFactors.Select(f => f.TransferValue));
                cmd = new LinkData(new byte[] { 0x30 });
                needReply = false;
            }

            public List<byte[]> Commands { get; } = new List<byte[]>();

            protected override void HandleUploadResult(LinkData recv, bool noReply) { }

            protected override void HandleControlCommand(LinkData recv)
            {
                // An 0xEE command throws, for the test that checks a throwing handler does not
                // stop later commands.
                if (recv.BytesData![0] == 0xEE)
                {
                    throw new InvalidOperationException();
                }
                Commands.Add(recv.BytesData);
            }
        }

        private static UploadService Service(int uploadInterval, int recvWaitTime, Device? device = null)
        {
            var service = new UploadService(new UploadServiceConfig { Name = "up", UploadInterval = uploadInterval, RecvWaitTime = recvWaitTime, ChangeTrigger = true });
            foreach (Factor factor in device?.Factors ?? new List<Factor>())
            {
                // Each device factor gets its own UploadFactor linked through DeviceFactor.
                service.UploadFactors.Add(new UploadFactor(new UploadFactorConfig()) { DeviceFactor = factor });
            }
            return service;
        }

        private static void Start(UploadDriveBase drive, LinkBase link, UploadService service)
        {
            drive.Initialize(null!, link, service, new List<Device>(), (device, command, reply) => { });
        }

        [Fact]
        public void RequestTriggerAnswersRequestsAndUploadsAtItsInterval()
        {
            var link = new TestLink();
            var service = Service(200, 0);
            var drive = new RequestUpload();
            Start(drive, link, service);

            // With an interval of 200 the second Upload right after the first sends nothing, so
            // only one 55 goes out before the sleep.
            drive.Upload();
            drive.Upload();
            // A request is answered at once on the receive path with AA and the request byte,
            // without waiting for Upload.
            link.Receive(0x07);
            service.IsEnable = false;
            Thread.Sleep(250);
            // The interval has passed, but the disabled service sends nothing and reports Disable;
            // re-enabling lets the next Upload send 55 and report Success.
            drive.Upload();
            Assert.Equal(DeviceState.Disable, service.State);
            service.IsEnable = true;
            drive.Upload();

            Assert.Equal(new[] { new byte[] { 0x55 }, new byte[] { 0xAA, 0x07 }, new byte[] { 0x55 } }, link.Sent);
            Assert.Equal(DeviceState.Success, service.State);
        }

        [Fact]
        public void ChangeTriggerSendsChangedValuesOnceAndSkipsEmptyAndAtValues()
        {
            var device = Run.NewDevice("dev", 0, 0, 0, Run.Factor("a"), Run.Factor("b"), Run.Factor("c"));
            device.Factors[0].OriginValue = "1";
            // b stays empty and c starts with @, so neither goes into the first upload.
            device.Factors[2].OriginValue = "@x";
            var service = Service(0, 0, device);
            // An upload factor with no DeviceFactor; the asserted uploads never include it.
            service.UploadFactors.Add(new UploadFactor(new UploadFactorConfig()));
            var drive = new ChangeUpload();
            var link = new TestLink();
            Start(drive, link, service);

            drive.Upload();
            // The second Upload finds no change and does not call GetUploadData at all.
            drive.Upload();
            device.Factors[0].OriginValue = "2";
            device.Factors[1].OriginValue = "3";
            drive.Upload();

            // Each call receives only the factors changed since the last successful upload, keyed
            // as device.factor.
            Assert.Equal(new[] { "dev.a=1", "dev.a=2,dev.b=3" }, drive.Uploaded);
            Assert.Equal(2, link.Sent.Count);
            Assert.Equal(DeviceState.Success, service.State);
        }

        [Fact]
        public void ChangeTriggerSendsTheValuesAgainAfterAFailedUpload()
        {
            var device = Run.NewDevice("dev", 0, 0, 0, Run.Factor("a"));
            device.Factors[0].OriginValue = "1";
            var service = Service(0, 0, device);
            var drive = new ChangeUpload { Throw = true };
            var link = new TestLink();
            Start(drive, link, service);

            drive.Upload();
            // After the throw nothing is sent and the state is DataError; the next Upload hands
            // over a=1 again though it did not change, and only that attempt is sent.
            Assert.Equal(DeviceState.DataError, service.State);
            drive.Throw = false;
            drive.Upload();

            Assert.Equal(new[] { "dev.a=1", "dev.a=1" }, drive.Uploaded);
            Assert.Single(link.Sent);
        }

        [Fact]
        public void ConditionTriggerTakesTheReplyAfterRecvWaitTime()
        {
            var drive = new ConditionUpload();
            var link = new TestLink();
            Start(drive, link, Service(0, 100));

            // The command goes out at once; bytes arriving afterwards are gathered while the
            // receive wait of 100 runs, so no result exists yet.
            Assert.True(Run.Until(drive.Upload, () => link.Sent.Count == 1));
            link.Receive(0xAA);
            link.Receive(0xBB);
            Assert.Empty(drive.Results);
            Assert.True(Run.Until(drive.Upload, () => drive.Results.Count == 1));

            // Both pieces reach the result handler as one buffer, and data that arrived as a reply
            // is not treated as a control command.
            Assert.Equal(new byte[] { 0xAA, 0xBB }, drive.Results[0].Data);
            Assert.False(drive.Results[0].NoReply);
            Assert.Empty(drive.Commands);
        }

        [Fact]
        public void ConditionTriggerSetsNoReplyWithoutAReply()
        {
            var drive = new ConditionUpload();
            var service = Service(0, 20);
            Start(drive, new TestLink(), service);

            Assert.True(Run.Until(drive.Upload, () => drive.Results.Count == 1));

            // With nothing received within the wait of 20, the handler gets NoReply true and the
            // service reports NoReply.
            Assert.True(drive.Results[0].NoReply);
            Assert.Equal(DeviceState.NoReply, service.State);
        }

        [Fact]
        public void ConditionTriggerFreesTheLinkWhenTheResultHandlerThrows()
        {
            var drive = new ConditionUpload { Throw = true };
            var link = new TestLink();
            Start(drive, link, Service(0, 20));

            // A second command can only go out once the drive stops waiting after the handler
            // threw, so reaching two sends shows the link was released.
            Assert.True(Run.Until(drive.Upload, () => link.Sent.Count == 2));
        }

        [Fact]
        public void ConditionTriggerTakesDataWhileIdleAsAControlCommand()
        {
            var drive = new ConditionUpload();
            var link = new TestLink();
            Start(drive, link, Service(0, 20));

            // No command is pending and Upload is never called, so the bytes go to
            // HandleControlCommand and nothing is sent.
            link.Receive(0x42);

            Assert.Equal(new byte[] { 0x42 }, Assert.Single(drive.Commands));
            Assert.Empty(link.Sent);
        }

        [Fact]
        public void ConditionTriggerExAlsoUploadsOnChange()
        {
            var device = Run.NewDevice("dev", 0, 0, 0, Run.Factor("a"));
            device.Factors[0].OriginValue = "1";
            var drive = new ConditionUploadEx();
            var link = new TestLink();
            // The test counts only 30 frames, one for the first value of a and one after it
            // becomes 2.
            Start(drive, link, Service(60000, 0, device));

            Assert.True(Run.Until(drive.Upload, () => link.Sent.Any(p => p[0] == 0x30)));
            device.Factors[0].OriginValue = "2";
            Assert.True(Run.Until(drive.Upload, () => link.Sent.Count(p => p[0] == 0x30) == 2));

            Assert.Equal(new[] { "1", "2" }, drive.Changed);
        }

        [Fact]
        public void ConditionTriggerExDropsAControlCommandWhoseHandlerThrows()
        {
            var drive = new ConditionUploadEx();
            var link = new TestLink();
            Start(drive, link, Service(60000, 0));

            // Receive returns normally though the handler throws on EE, so the drive catches the
            // error and the following 42 is still taken.
            link.Receive(0xEE);
            link.Receive(0x42);

            Assert.Equal(new byte[] { 0x42 }, Assert.Single(drive.Commands));
        }
    }
}
