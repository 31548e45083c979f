/*
 * Tests the link base through TestLink: the send queue with its timing rules, handler
 * registration, switching to a temporary config, and the LinkData container.
 */
using ScadaBase.Interact;
using ScadaBase.Link;
using Xunit;

namespace Scada.Tests
{
    public class LinkTests
    {
        [Fact]
        public void PacketsGoOutEarliestFirstOnlyWhileIdleAndAfterTheWaitSinceTheLastReceive()
        {
            var link = new TestLink();
            var sent = new List<SendPacket>();
            Action<SendPacket> handler = sent.Add;
            link.AddDataSentHandler(handler);
            link.AddDataSentHandler(handler);
            long now = DateTime.Now.Ticks;
            // The fifth argument holds this packet back until 10 s have passed since the last
            // receive. The second packet is due an hour from now and never goes out.
            link.AddPacket(new SendPacket("d", AcquireAction.ACQ, new LinkData(new byte[] { 2 }), now - 10, TimeSpan.TicksPerSecond * 10));
            link.AddPacket(new SendPacket("d", AcquireAction.ACQ, new LinkData(new byte[] { 3 }), now + TimeSpan.TicksPerHour));
            link.AddPacket(new SendPacket("d", AcquireAction.ACQ, new LinkData(new byte[] { 1 }), now - 20));

            // The earliest packet (now-20) goes first and clears IsIdle, so the second trigger
            // sends nothing.
            link.TriggerSend();
            link.TriggerSend();
            Assert.Equal(new byte[] { 1 }, Assert.Single(link.Sent));
            Assert.False(link.IsIdle);

            link.IsIdle = true;
            link.LastRecvTime = DateTime.Now.Ticks;
            // With the last receive just now, the 10 s wait is not over. Moving it 11 s back
            // releases the packet.
            link.TriggerSend();
            Assert.Single(link.Sent);
            link.LastRecvTime = DateTime.Now.Ticks - TimeSpan.TicksPerSecond * 11;
            link.TriggerSend();
            // The link is idle again, but only the future packet is left, so nothing more goes
            // out.
            link.IsIdle = true;
            link.TriggerSend();

            Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2 } }, link.Sent);
            // The handler was added twice yet ran once per sent packet.
            Assert.Equal(2, sent.Count);
        }

        [Fact]
        public void AReceivedHandlerIsRegisteredOnce()
        {
            var link = new TestLink();
            int calls = 0;
            Action<LinkData> handler = data => calls++;

            link.AddDataReceivedHandler(handler);
            link.AddDataReceivedHandler(handler);
            link.Receive(0x01);

            Assert.Equal(1, calls);
        }

        [Fact]
        public void TempConfigReopensTheLinkAndRecoverReopensWithTheOriginal()
        {
            var link = new TestLink();
            var main = new LinkConfig { Name = "main" };
            link.SetConfig(main);

            link.UseTempConfig(new LinkConfig { Name = "temp" });
            link.RecoverConfig();

            // UseTempConfig opens with the temporary config, and RecoverConfig reopens with the
            // original instance.
            Assert.Equal(new[] { "temp", "main" }, link.Opened);
            Assert.Same(main, link.Config);
        }

        [Fact]
        public void LinkDataRoundTripsStringListsAddsAndPrintsHex()
        {
            var list = new List<string> { "ab", "中文" };

            Assert.Equal(list, new LinkData(list).ToStringList());
            // StringData gives the first string of the list.
            Assert.Equal("ab", new LinkData(list).StringData);
            // An empty LinkData adds no bytes to the sum.
            Assert.Equal(new byte[] { 1, 2 }, (new LinkData(new byte[] { 1 }) + new LinkData() + new LinkData(new byte[] { 2 })).BytesData);
            Assert.Equal("01 0A FF", new LinkData(new byte[] { 0x01, 0x0A, 0xFF }).ToString());
            // Empty data prints "null" and does not count as success.
            Assert.Equal("null", new LinkData().ToString());
            Assert.False(new LinkData().IsSuccess);
        }
    }
}
