/*
 * Tests for the connector's two public entry points, listing protocols and connecting, run against
 * the simulated radio. Each test adds devices through the base class, calls the connector with an
 * address written as hex digits and a connection type, and checks the success flag, error code or
 * link it returns. The connector answers every pairing request with the PIN "0000".
 */
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10;
using TELRELOR.DeviceCommunication.ServiceDiscovery;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class ConnectorTests : RadioTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own connector.
        /// </summary>
        private readonly Windows10DeviceConnector _connector = new Windows10DeviceConnector(address => "0000");

        [Fact]
        public async Task Protocols_LowEnergyDeviceWithBothServices()
        {
            // Judging by the protocols these tests expect, the first flag gives the device the
            // PCHMP service and the second gives it the legacy one.
            AddLowEnergy(0xE1, true, true);

            var result = await _connector.GetAvailableConnectionProtocols("E1", ConnectionType.BT_LE);

            Assert.True(result.Success);
            // With both services offered, PCHMP is listed before LEGACY_TORDEFEN.
            Assert.Equal(new[] { ConnectionType.PCHMP, ConnectionType.LEGACY_TORDEFEN }, result.ConnectionProtocols);
        }

        [Fact]
        public async Task Protocols_LegacyClassicAndFailures()
        {
            AddLowEnergy(0xE2, false, true);
            AddLowEnergy(0xE3, true, false).InRange = false;
            AddClassic(0xC1).IsPaired = true;

            Assert.Equal(new[] { ConnectionType.LEGACY_TORDEFEN }, (await _connector.GetAvailableConnectionProtocols("E2", ConnectionType.BT_LE)).ConnectionProtocols);
            Assert.Equal(new[] { ConnectionType.PCSPP }, (await _connector.GetAvailableConnectionProtocols("C1", ConnectionType.BT_CLASSIC)).ConnectionProtocols);
            // "00:11" is not plain hex digits like the other addresses, and it gives error 1.
            var unparsed = await _connector.GetAvailableConnectionProtocols("00:11", ConnectionType.BT_LE);
            Assert.Equal((false, 1), (unparsed.Success, unparsed.ErrorCode));
            // E3 was put out of range above, so its services cannot be read, and that gives error
            // 2.
            var unreachable = await _connector.GetAvailableConnectionProtocols("E3", ConnectionType.BT_LE);
            Assert.Equal((false, 2), (unreachable.Success, unreachable.ErrorCode));
        }

        [Fact]
        public async Task ConnectClassic_PairsWithTheFixedPinAndConnects()
        {
            var device = AddClassic(0xC1);

            var result = await _connector.ConnectToDeviceAsync("C1", ConnectionType.BT_CLASSIC);

            Assert.True(result.Success);
            Assert.IsType<Win10BTClassicDatalink>(result.DeviceConnection);
            Assert.Equal(ConnectionType.BT_CLASSIC, result.DeviceConnection.ConnectionType);
            Assert.True(device.IsPaired);
            await result.DeviceConnection.Disconnect();
        }

        [Fact]
        public async Task ConnectClassic_WrongPinAndUnknownType()
        {
            // The connector offers "0000", so the PIN check in the stub's PairAsync fails. The
            // test expects that to come back as error 1 with a "Could not pair" message.
            AddClassic(0xC1).Pin = "1234";

            var result = await _connector.ConnectToDeviceAsync("C1", ConnectionType.BT_CLASSIC);
            Assert.Equal((false, 1), (result.Success, result.ErrorCode));
            Assert.Contains("Could not pair", result.ErrorMessage);

            // Going by the test's name, 7 is a connection type the connector does not handle, and
            // it gives error 2.
            Assert.Equal(2, (await _connector.ConnectToDeviceAsync("C1", 7)).ErrorCode);

            // No device was added at C9, so the connector cannot find it and returns error 3.
            var unknown = await _connector.ConnectToDeviceAsync("C9", ConnectionType.BT_CLASSIC);
            Assert.Equal((false, 3), (unknown.Success, unknown.ErrorCode));
        }

        [Fact]
        public async Task ConnectLowEnergy_PchmpWinsOverLegacy()
        {
            // This device offers both services, so connecting must pick PCHMP.
            AddLowEnergy(0xE1, true, true);

            var result = await _connector.ConnectToDeviceAsync("E1", ConnectionType.BT_LE);

            Assert.True(result.Success);
            Assert.Equal(ConnectionType.BT_LE, result.DeviceConnection.ConnectionType);
            Assert.Equal(ConnectionType.PCHMP, result.DeviceConnection.ConnectionProtocol);
        }

        [Fact]
        public async Task ConnectLowEnergy_LegacyNeitherAndClassicClassOfDevice()
        {
            AddLowEnergy(0xE2, false, true);
            AddLowEnergy(0xE3, false, false);
            var classic = AddClassic(0xC1);
            // Giving the Classic device the connector's own class-of-device value makes an LE
            // connect request come back as a Classic data link.
            classic.ClassOfDevice = Windows10DeviceConnector.BT_CLASSIC_CLASS_OF_DEVICE;

            Assert.Equal(ConnectionType.LEGACY_TORDEFEN, (await _connector.ConnectToDeviceAsync("E2", ConnectionType.BT_LE)).DeviceConnection.ConnectionProtocol);
            // A device with neither service is refused with the discoverer's
            // DEVICE_IS_NOT_A_TORDEFEN code.
            Assert.Equal(ServiceDiscovererErrorCodes.DEVICE_IS_NOT_A_TORDEFEN, (await _connector.ConnectToDeviceAsync("E3", ConnectionType.BT_LE)).ErrorCode);
            var diverted = await _connector.ConnectToDeviceAsync("C1", ConnectionType.BT_LE);
            Assert.IsType<Win10BTClassicDatalink>(diverted.DeviceConnection);
            await diverted.DeviceConnection.Disconnect();
        }
    }
}
