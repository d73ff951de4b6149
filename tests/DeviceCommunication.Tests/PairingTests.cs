/*
 * Checks pairing and unpairing through Windows10DevicePairing against devices that RadioTest puts
 * in the simulated radio. Each test registers devices by numeric address, then calls the API with
 * a hex address string and a connection type. It asserts on the result's Success or ErrorCode and
 * on the device's IsPaired flag.
 */
using System;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using Windows.Devices.Enumeration;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class PairingTests : RadioTest
    {
        [Fact]
        public async Task Pair_LowEnergyWithThePinTheCallbackGives()
        {
            var device = AddLowEnergy(0x0E1, true, false);
            device.Pin = "4321";
            string askedFor = null;

            // The address "0e1" is lowercase with a leading zero, yet the callback must receive
            // "E1", so the address is expected to be normalized before the PIN is requested.
            var result = await Windows10DevicePairing.PairDeviceAsync("0e1", ConnectionType.BT_LE, address => { askedFor = address; return "4321"; });

            Assert.True(result.Success);
            Assert.Equal("E1", askedFor);
            Assert.True(device.IsPaired);
        }

        [Fact]
        public async Task Pair_WrongPinConfirmClassicAndFailures()
        {
            var wrongPin = AddLowEnergy(0xE1, true, false);
            wrongPin.Pin = "4321";
            AddLowEnergy(0xE2, true, false).PairingKind = DevicePairingKinds.ConfirmPinMatch;
            var classic = AddClassic(0xC1);
            Func<string, string> noCallback = address => throw new InvalidOperationException("not asked");

            // E1 expects 4321, so a callback giving 0000 must fail and leave the device unpaired.
            Assert.False((await Windows10DevicePairing.PairDeviceAsync("E1", ConnectionType.BT_LE, address => "0000")).Success);
            Assert.False(wrongPin.IsPaired);
            // A PIN match is accepted only when the caller gives the PIN that the device shows.
            Assert.False((await Windows10DevicePairing.PairDeviceAsync("E2", ConnectionType.BT_LE, address => "9999")).Success);
            Assert.True((await Windows10DevicePairing.PairDeviceAsync("E2", ConnectionType.BT_LE, address => "0000")).Success);
            // Classic pairing must not ask for a PIN: noCallback throws if invoked.
            Assert.True((await Windows10DevicePairing.PairDeviceAsync("C1", ConnectionType.BT_CLASSIC, noCallback)).Success);
            Assert.True(classic.IsPaired);
            // Pairing an already paired device is expected to succeed again.
            Assert.True((await Windows10DevicePairing.PairDeviceAsync("C1", ConnectionType.BT_CLASSIC, noCallback)).Success);
            // A non-hexadecimal address yields ErrorCode 1.
            Assert.Equal(1, (await Windows10DevicePairing.PairDeviceAsync("zz", ConnectionType.BT_CLASSIC, noCallback)).ErrorCode);
            // A connection type of 3 must be rejected even for a known device.
            Assert.False((await Windows10DevicePairing.PairDeviceAsync("C1", 3, noCallback)).Success);
            Assert.False((await Windows10DevicePairing.PairDeviceAsync("C9", ConnectionType.BT_CLASSIC, noCallback)).Success);
            Assert.False((await Windows10DevicePairing.PairDeviceAsync("E9", ConnectionType.BT_LE, noCallback)).Success);
        }

        [Fact]
        public async Task Unpair_LeavesThePairedDeviceUnpaired()
        {
            var device = AddClassic(0xC1);
            device.IsPaired = true;

            Assert.True((await Windows10DevicePairing.UnpairAsync("C1", ConnectionType.BT_CLASSIC)).Success);
            Assert.False(device.IsPaired);
        }

        [Fact]
        public async Task Unpair_UnpairedDeviceAndUnknownType()
        {
            AddLowEnergy(0xE1, true, false);

            // Unpairing a never-paired device counts as success, while an unknown type or address
            // does not.
            Assert.True((await Windows10DevicePairing.UnpairAsync("E1", ConnectionType.BT_LE)).Success);
            Assert.False((await Windows10DevicePairing.UnpairAsync("E1", 3)).Success);
            Assert.False((await Windows10DevicePairing.UnpairAsync("E9", ConnectionType.BT_LE)).Success);
        }
    }
}
