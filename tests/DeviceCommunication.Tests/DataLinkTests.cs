/*
 * Tests for the data links the connector returns. Both simulated devices echo every byte they are
 * sent, so a send followed by a read checks framing, chunking and frame reassembly in one step.
 * The Classic test also covers the read timeout and disconnecting twice. The LE tests check how a
 * message is split into chunks and the errors once the link is closed.
 */
using System.Linq;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using TELRELOR.DeviceCommunication.DataLink;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class DataLinkTests : RadioTest
    {
        private readonly Windows10DeviceConnector _connector = new Windows10DeviceConnector(address => "0000");

        /// <summary>
        /// Returns only the link, so a failed connect shows up as a null link in the test that uses
        /// it.
        /// </summary>
        private async Task<IDiveComputerDataLink> Connect(string address, int connectionType) =>
            (await _connector.ConnectToDeviceAsync(address, connectionType)).DeviceConnection;

        [Fact]
        public async Task Classic_SendsReadsAndDisconnects()
        {
            AddClassic(0xC1);
            var link = await Connect("C1", ConnectionType.BT_CLASSIC);
            var frameReady = new TaskCompletionSource<bool>();
            var disconnected = new TaskCompletionSource<string>();
            link.OnFrameReady += (sender, args) => frameReady.TrySetResult(true);
            link.OnDeviceDisconnected += (sender, address) => disconnected.TrySetResult(address);

            // Going by these echoes, a frame ends at a 0xC0 byte.
            Assert.True((await link.SendAsync(new byte[] { 1, 2, 3, 0xC0 })).Success);
            await Within(frameReady);
            Assert.Equal(1, link.FramesReady);
            Assert.Equal(new byte[] { 1, 2, 3, 0xC0 }, (await link.readFrameAsync(1000)).Data);
            Assert.Equal(0, link.FramesReady);

            // Nothing is left to read, so the read waits its 200 ms and fails with error 10.
            var timedOut = await link.readFrameAsync(200);
            Assert.Equal((false, 10), (timedOut.Success, timedOut.ErrorCode));

            // Two frames that arrive in one read come back as two, oldest first.
            var bothReady = new TaskCompletionSource<bool>();
            // This handler fires for each frame, so the test only goes on once both frames are
            // waiting.
            link.OnFrameReady += (sender, args) => { if (link.FramesReady == 2) bothReady.TrySetResult(true); };
            Assert.True((await link.SendAsync(new byte[] { 1, 0xC0, 2, 0xC0 })).Success);
            await Within(bothReady);
            Assert.Equal(new byte[] { 1, 0xC0 }, (await link.readFrameAsync(1000)).Data);
            Assert.Equal(new byte[] { 2, 0xC0 }, (await link.readFrameAsync(1000)).Data);

            Assert.True((await link.Disconnect()).Success);
            Assert.Equal("C1", await Within(disconnected));
            // The link is already down, so the second disconnect gives error 12.
            Assert.Equal(12, (await link.Disconnect()).ErrorCode);
        }

        [Fact]
        public async Task LowEnergy_ChunksToThePduSizeAndRebuildsTheFrame()
        {
            var device = AddLowEnergy(0xE1, false, true);
            var link = await Connect("E1", ConnectionType.BT_LE);
            var message = Enumerable.Range(1, 40).Select(value => (byte)value).ToArray();

            Assert.True((await link.SendAsync(message)).Success);

            // The 40 bytes go out as 46 bytes in chunks of at most 20. The read below still gives
            // back exactly the 40 bytes sent, so the link adds the extra 6 bytes on send and takes
            // them off again on read.
            Assert.Equal(new[] { 20, 20, 6 }, device.Written.Select(chunk => chunk.Length));
            Assert.Equal(message, (await link.readFrameAsync(1000)).Data);
        }

        [Fact]
        public async Task LowEnergy_PchmpCapsChunksAndReadFailsAfterDisconnect()
        {
            var device = AddLowEnergy(0xE1, true, false);
            device.MaxPduSize = 200;
            var link = await Connect("E1", ConnectionType.BT_LE);

            await link.SendAsync(new byte[100]);
            // 100 bytes go out as 104, split 58 then 46. The chunks stay at 58 even though the
            // device allows PDUs of 200.
            Assert.Equal(new[] { 58, 46 }, device.Written.Select(chunk => chunk.Length));
            // This read drains the echo before the link is closed.
            await link.readFrameAsync(1000);

            Assert.True((await link.Disconnect()).Success);
            var read = await link.readFrameAsync(1000);
            // After disconnecting, a read gives error 11 and a send gives error 9.
            Assert.Equal((false, 11), (read.Success, read.ErrorCode));
            var sent = await link.SendAsync(new byte[] { 1 });
            Assert.Equal((false, 9), (sent.Success, sent.ErrorCode));
        }
    }
}
