/*
 * Each test builds a small subclass with fixed hook answers and initializes it with a TestLink and
 * a device from Run.NewDevice. It then drives the subclass from the test thread by calling
 * Acquire, Control and TestLink.Receive, and asserts on the frames the link sent, what the hooks
 * recorded and Device.State. The hooks are fixed: poll command 01, control frames C0 and C1, only
 * factor 0 controllable and only with value "1", and a reply complete at four bytes. Every
 * expected result in the tests follows from these fixed answers.
 */
using ScadaBase.AcquireDrive;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using Xunit;

namespace Scada.Tests
{
    public class AcquireDriveBaseTests
    {
        /// <summary>
        /// Counts how often the public Initialize and Acquire actually reach the protected hooks.
        /// </summary>
        private class CountingDrive : AcquireDriveBase
        {
            public int Initialized, Acquired;

            protected override void Initialize() => Initialized++;

            protected override void AcquireData() => Acquired++;

            /// <summary>
            /// This drive is never controlled, so Control does nothing.
            /// </summary>
            public override void Control(int factorIndex, string value, Action<ControlResult> response)
            {
            }
        }

        /// <summary>
        /// 轮询命令01，4字节为完整回复；控制因子0，值须为1，回复首字节AA为成功
        /// </summary>
        private class QuickDrive : QuickRequestReplyAcquireDriveBase
        {
            /// <summary>
            /// One entry per HandleAcquireResult call, holding the bytes and the noReply flag the
            /// base passed in.
            /// </summary>
            public List<(byte[]? Data, bool NoReply)> Results { get; } = new List<(byte[]?, bool)>();

            /// <summary>
            /// When set, the result handler passes this value to CycleCompleted; null leaves the
            /// cycle open.
            /// </summary>
            public bool? EndCycleWithError;

            /// <summary>
            /// Makes the result handler throw after recording, to show that a failing handler does
            /// not keep the link busy.
            /// </summary>
            public bool Throw;

            public QuickDrive(bool needControlReply = true)
            {
                NeedControlReply = needControlReply;
            }

            /// <summary>
            /// Exposes the protected state so the cycle test can assert on it.
            /// </summary>
            public AcquireState AcquireState => CurrentAcquireState;

            protected override bool NeedAcquire() => true;

            protected override void GetAcquireCommand(out LinkData cmd, out bool needReply)
            {
                cmd = new LinkData(new byte[] { 0x01 });
                needReply = true;
            }

            protected override bool CanControl(int factorIndex) => factorIndex == 0;

            protected override bool ValueValid(int factorIndex, string value) => value == "1";

            protected override LinkData GetControlCommand(int factorIndex, string value) => new LinkData(new byte[] { 0xC0 });

            /// <summary>
            /// A reply counts as complete at four bytes, so 01 02 is held back and 01 02 03 04
            /// produces a single result.
            /// </summary>
            protected override bool ReceiveCompleted(LinkData recv) => recv.BytesData!.Length >= 4;

            protected override void HandleAcquireResult(LinkData recv, bool noReply)
            {
                Results.Add((recv.BytesData, noReply));
                if (Throw)
                {
                    throw new InvalidOperationException();
                }
                if (EndCycleWithError != null)
                {
                    CycleCompleted(EndCycleWithError.Value);
                }
            }

            protected override void HandleControlResult(ControlInfo info, LinkData recv)
            {
                // A first byte of AA means Success and anything else RecvFail; the code assumes
                // BytesData is not null.
                info.Response(recv.BytesData![0] == 0xAA ? ControlResult.Success : ControlResult.RecvFail);
            }
        }

        /// <summary>
        /// The receive-only drive takes NeedControlReply and ReplyTimeout from its constructor, so
        /// one class covers the reply, no-reply and timeout cases.
        /// </summary>
        private class ReceiveDrive : OnlyReceiveAcquireDriveBase
        {
            public List<byte[]> Received { get; } = new List<byte[]>();

            public ReceiveDrive(bool needControlReply, long replyTimeout)
            {
                NeedControlReply = needControlReply;
                ReplyTimeout = replyTimeout;
            }

            protected override bool CanControl(int factorIndex) => factorIndex == 0;

            protected override bool ValueValid(int factorIndex, string value) => value == "1";

            protected override LinkData GetControlCommand(int factorIndex, string value) => new LinkData(new byte[] { 0xC1 });

            protected override void HandleReceivedData(LinkData recv) => Received.Add(recv.BytesData!);
        }

        /// <summary>
        /// Counts HandleSendData calls and records received data, so the send rate and the data
        /// intake can be checked apart.
        /// </summary>
        private class IsolateDrive : IsolateSendRecvAcquireDriveBase
        {
            public int Sends;

            public List<byte[]> Received { get; } = new List<byte[]>();

            protected override void HandleSendData(long nowTicks) => Sends++;

            protected override void HandleReceivedData(LinkData recv) => Received.Add(recv.BytesData!);

            public override void Control(int factorIndex, string value, Action<ControlResult> response)
            {
            }
        }

        /// <summary>
        /// Acquire before Initialize must do nothing, and a second Initialize must not take effect.
        /// A disabled device gets Disable without AcquireData; once re-enabled it gets Idle and
        /// exactly one AcquireData.
        /// </summary>
        [Fact]
        public void InitializeTakesEffectOnceAndADisabledDeviceIsNotPolled()
        {
            var drive = new CountingDrive();
            var device = Run.NewDevice("d", 0, 0, 0);

            drive.Acquire();
            drive.Initialize(null!, new DefaultLink(), device);
            // The second device is expected to be ignored: Initialized stays at 1, and only the
            // first device's state changes.
            drive.Initialize(null!, new DefaultLink(), Run.NewDevice("other", 0, 0, 0));
            device.IsEnable = false;
            drive.Acquire();

            Assert.Equal(1, drive.Initialized);
            Assert.Equal(0, drive.Acquired);
            Assert.Equal(DeviceState.Disable, device.State);
            device.IsEnable = true;
            drive.Acquire();
            Assert.Equal(DeviceState.Idle, device.State);
            Assert.Equal(1, drive.Acquired);
        }

        [Fact]
        public void QuickReplyInPiecesIsHandledOnceComplete()
        {
            // The reply arrives as two 2-byte pieces: the first leaves Results empty, and the
            // second yields one result with all four bytes and NoReply false.
            var drive = new QuickDrive();
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 0, 10000, 0));

            Assert.True(Run.Until(drive.Acquire, () => link.Sent.Count == 1));
            link.Receive(0x01, 0x02);
            Assert.Empty(drive.Results);
            link.Receive(0x03, 0x04);

            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, Assert.Single(drive.Results).Data);
            Assert.False(drive.Results[0].NoReply);
        }

        [Fact]
        public void QuickControlGoesAheadOfAWaitingPollAndItsReplyDecides()
        {
            // The first Acquire starts a poll that is still waiting, and the control queued after
            // it is the only frame expected on the link (C0). Its AA reply is expected to settle
            // the control as Success instead of answering the poll.
            var drive = new QuickDrive();
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 10000, 10000, 0));
            ControlResult? result = null;

            drive.Acquire();
            drive.Control(0, "1", r => result = r);
            drive.Acquire();
            link.Receive(0xAA, 0, 0, 0);

            Assert.Equal(new byte[] { 0xC0 }, Assert.Single(link.Sent));
            Assert.Equal(ControlResult.Success, result);
        }

        [Fact]
        public void QuickControlReportsUnableInvalidRecvFailOrSuccessWithoutReply()
        {
            var results = new List<ControlResult>();
            var drive = new QuickDrive();
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 10000, 20, 0));

            // Factor 1 fails CanControl (Unable) and value "2" fails ValueValid (Invalid), both
            // without sending. The third call sends C0 and, since no reply comes, is expected to
            // end in RecvFail.
            drive.Control(1, "1", results.Add);
            drive.Control(0, "2", results.Add);
            drive.Control(0, "1", results.Add);
            Assert.True(Run.Until(drive.Acquire, () => results.Count == 3));
            // With NeedControlReply false, the same control is expected to report Success without
            // any reply, on a separate link.
            var noReplyNeeded = new QuickDrive(false);
            noReplyNeeded.Initialize(null!, new TestLink(), Run.NewDevice("d", 10000, 20, 0));
            noReplyNeeded.Control(0, "1", results.Add);
            Assert.True(Run.Until(noReplyNeeded.Acquire, () => results.Count == 4));

            Assert.Equal(new[] { ControlResult.Unable, ControlResult.Invalid, ControlResult.RecvFail, ControlResult.Success }, results);
            // The one expected sent frame is C0: rejected controls send nothing, and no poll 01 is
            // expected during this test.
            Assert.Equal(new byte[] { 0xC0 }, Assert.Single(link.Sent));
        }

        [Fact]
        public void QuickNoReplyIsSetOnlyFromTheFourthMiss()
        {
            // With no replies at all, three missed polls must leave the device Idle and the fourth
            // must set NoReply; every recorded result carries NoReply true.
            var drive = new QuickDrive();
            var device = Run.NewDevice("d", 0, 10, 0);
            drive.Initialize(null!, new TestLink(), device);

            Assert.True(Run.Until(drive.Acquire, () => drive.Results.Count == 3));
            Assert.Equal(DeviceState.Idle, device.State);
            Assert.True(Run.Until(drive.Acquire, () => drive.Results.Count == 4));

            Assert.Equal(DeviceState.NoReply, device.State);
            Assert.All(drive.Results, r => Assert.True(r.NoReply));
        }

        [Fact]
        public void QuickFreesTheLinkForTheNextPollWhenAResultHandlerThrows()
        {
            // The handler throws on the first reply, yet a second poll is expected to go out,
            // while the handler has run only once.
            var drive = new QuickDrive { Throw = true };
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 0, 10000, 0));
            Assert.True(Run.Until(drive.Acquire, () => link.Sent.Count == 1));

            link.Receive(0, 0, 0, 0);

            Assert.True(Run.Until(drive.Acquire, () => link.Sent.Count == 2));
            Assert.Single(drive.Results);
        }

        [Theory]
        [InlineData(false, AcquireState.NormalWait, AcquireState.Connected)]
        [InlineData(true, AcquireState.ReconnectWait, AcquireState.Start)]
        public void QuickCycleWaitsBeforeTheNextPoll(bool error, AcquireState waiting, AcquireState after)
        {
            // After a completed cycle, no new poll may go out within 150 ms. A clean cycle waits
            // in NormalWait and then reaches Connected; an error waits in ReconnectWait and then
            // reaches Start.
            var drive = new QuickDrive { EndCycleWithError = error };
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 0, 10000, 300));
            Assert.True(Run.Until(drive.Acquire, () => link.Sent.Count == 1));
            link.Receive(0, 0, 0, 0);

            Assert.False(Run.Until(drive.Acquire, () => link.Sent.Count > 1, 150));
            Assert.Equal(waiting, drive.AcquireState);
            Assert.True(Run.Until(drive.Acquire, () => drive.AcquireState == after));
        }

        [Fact]
        public void OnlyReceiveControlIsCheckedThenTakesTheNextDataAsItsReplyOrTimesOut()
        {
            var results = new List<ControlResult>();
            // Unable and Invalid are decided without sending anything. The accepted control sends
            // C1 and takes the next data (AA) as its reply, so only the following BB reaches
            // HandleReceivedData.
            var drive = new ReceiveDrive(true, 10000);
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 0, 0, 0));

            drive.Control(1, "1", results.Add);
            drive.Control(0, "2", results.Add);
            Assert.Empty(link.Sent);
            drive.Control(0, "1", results.Add);
            link.Receive(0xAA);
            link.Receive(0xBB);
            // A drive with a 10 ms reply timeout gets no reply; after 30 ms, a single Acquire is
            // expected to report Timeout.
            var timing = new ReceiveDrive(true, 10);
            timing.Initialize(null!, new TestLink(), Run.NewDevice("d", 0, 0, 0));
            timing.Control(0, "1", results.Add);
            Thread.Sleep(30);
            timing.Acquire();

            Assert.Equal(new[] { ControlResult.Unable, ControlResult.Invalid, ControlResult.Success, ControlResult.Timeout }, results);
            Assert.Equal(new byte[] { 0xC1 }, Assert.Single(link.Sent));
            Assert.Equal(new byte[] { 0xBB }, Assert.Single(drive.Received));
        }

        [Fact]
        public void OnlyReceiveControlWithoutAReplyNeededCountsAsSuccessOnceSent()
        {
            var results = new List<ControlResult>();
            // When no reply is needed, Success is expected within the Control call itself, once
            // the frame is sent.
            var drive = new ReceiveDrive(false, 0);
            var link = new TestLink();
            drive.Initialize(null!, link, Run.NewDevice("d", 0, 0, 0));

            drive.Control(0, "1", results.Add);

            Assert.Equal(ControlResult.Success, Assert.Single(results));
            Assert.Single(link.Sent);
        }

        [Fact]
        public void IsolateSendsNoMoreOftenThanTheAcquireIntervalAndDropsDataOfADisabledDevice()
        {
            // Two Acquire calls in a row give one send, and after 250 ms a second one. Data
            // arriving after the device is disabled is dropped, and the state becomes Disable.
            var drive = new IsolateDrive();
            var link = new TestLink();
            var device = Run.NewDevice("d", 200, 0, 0);
            drive.Initialize(null!, link, device);

            drive.Acquire();
            drive.Acquire();
            Assert.Equal(1, drive.Sends);
            Thread.Sleep(250);
            drive.Acquire();
            Assert.Equal(2, drive.Sends);

            link.Receive(0x01);
            device.IsEnable = false;
            link.Receive(0x02);
            Assert.Equal(new byte[] { 0x01 }, Assert.Single(drive.Received));
            Assert.Equal(DeviceState.Disable, device.State);
        }
    }
}
