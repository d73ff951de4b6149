/*
 * Tests for the discoverer against the simulated radio: which scan types the adapter offers, scans
 * that report devices and follow their changes, and the list of bonded devices. Scan results reach
 * the test through the discoverer's events. The test collects them in concurrent queues or task
 * sources, because the stub's watcher raises them from another thread. Device ids come back as the
 * address in hex.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Discovery.Windows10;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class DiscovererTests : RadioTest
    {
        private readonly Windows10DeviceDiscoverer _discoverer = new Windows10DeviceDiscoverer();

        [Fact]
        public async Task ScanTypes_ListsWhatTheAdapterOffers()
        {
            var result = await _discoverer.GetAvailableScanTypesAsync();

            Assert.True(result.Success);
            // The default simulated adapter supports all three scan types.
            Assert.Equal(new[] { (int)ScanningType.Classic, (int)ScanningType.LowEnergy, (int)ScanningType.Dual }, result.AvailableScanTypes);
        }

        [Fact]
        public async Task ScanTypes_ClassicOnlyAdapterAndNoAdapter()
        {
            // With no central role only Classic scanning is left. With no adapter at all, the call
            // fails with NoBluetoothAdapter.
            SimulatedRadio.IsCentralRoleSupported = false;
            Assert.Equal(new[] { (int)ScanningType.Classic }, (await _discoverer.GetAvailableScanTypesAsync()).AvailableScanTypes);

            SimulatedRadio.HasAdapter = false;
            var result = await _discoverer.GetAvailableScanTypesAsync();
            Assert.False(result.Success);
            Assert.Equal((uint)ScanResultErrorCode.NoBluetoothAdapter, result.ErrorCode);
        }

        [Fact]
        public async Task Scan_Automatic_ReportsTheDevicesInRangeThenFinishes()
        {
            AddClassic(0xA1B2C3D4E5F6, "Classic DC");
            AddLowEnergy(0x0A0B0C0D0E0F, true, false, "LE DC");
            // The stub's watcher only reports devices that are in range, so "Far DC" must not show
            // up.
            AddLowEnergy(0x112233445566, true, false, "Far DC").InRange = false;
            var found = new ConcurrentQueue<DiscoveredDevice>();
            var finished = new TaskCompletionSource<bool>();
            _discoverer.OnDeviceDiscovered += (sender, device) => found.Enqueue(device);
            _discoverer.OnScanFinished += (sender, args) => finished.TrySetResult(true);

            var result = await _discoverer.ScanForDevicesAsync((int)ScanningType.Automatic);
            await Within(finished);

            Assert.True(result.Success);
            // An Automatic request is carried out as a Dual scan.
            Assert.Equal((uint)ScanningType.Dual, result.InitiatedScanType);
            var devices = found.OrderBy(device => device.Name).ToList();
            Assert.Equal(2, devices.Count);
            Assert.Equal(("A1B2C3D4E5F6", "Classic DC", -40, DiscoveredDevice.ConnectionTypeEnum.BT_CLASSIC),
                (devices[0].Id, devices[0].Name, devices[0].SignalStrength, devices[0].ConnectionType));
            // Address 0x0A0B0C0D0E0F gives the id "A0B0C0D0E0F". The hex is not padded, so the
            // leading zero is dropped.
            Assert.Equal(("A0B0C0D0E0F", "LE DC", -60, DiscoveredDevice.ConnectionTypeEnum.BTLE),
                (devices[1].Id, devices[1].Name, devices[1].SignalStrength, devices[1].ConnectionType));
        }

        [Fact]
        public async Task Scan_FollowsChangesAndStops()
        {
            // A 10 second inquiry keeps EnumerationCompleted from arriving during the test. That
            // way the finished event below can only come from the stop.
            SimulatedRadio.InquiryMilliseconds = 10000;
            var device = AddLowEnergy(0xAB, true, false);
            var discovered = new TaskCompletionSource<DiscoveredDevice>();
            var updated = new TaskCompletionSource<DiscoveredDevice>();
            var removed = new TaskCompletionSource<DiscoveredDevice>();
            var finished = new TaskCompletionSource<bool>();
            _discoverer.OnDeviceDiscovered += (sender, found) => discovered.TrySetResult(found);
            _discoverer.OnDeviceUpdated += (sender, found) => updated.TrySetResult(found);
            _discoverer.OnDeviceRemoved += (sender, found) => removed.TrySetResult(found);
            _discoverer.OnScanFinished += (sender, args) => finished.TrySetResult(true);

            await _discoverer.ScanForDevicesAsync((int)ScanningType.LowEnergy);
            await Within(discovered);
            // The device stays in range, so the rename reaches the handler as an update.
            device.Name = "Renamed";
            Assert.Equal("Renamed", (await Within(updated)).Name);
            // Going out of range while the scan runs is reported as a removal, with the device's
            // short id.
            device.InRange = false;
            Assert.Equal("AB", (await Within(removed)).Id);

            Assert.True((await _discoverer.StopScanForDevicesAsync()).Success);
            await Within(finished);
            // No scan is running by now, so a second stop fails.
            Assert.False((await _discoverer.StopScanForDevicesAsync()).Success);
        }

        [Fact]
        public async Task Scan_DeviceThatVanishesWhileItsEventsAreHandled()
        {
            // As in an app without a synchronization context, a handler's exception ends the process.
            SynchronizationContext.SetSynchronizationContext(null);
            SimulatedRadio.InquiryMilliseconds = 10000;
            var device = AddClassic(0xAB);
            // The device is now seen both as Classic and as LE, so each change produces two
            // watcher entries.
            device.IsLowEnergy = true;
            var updated = new ConcurrentQueue<DiscoveredDevice>();
            var removed = new ConcurrentQueue<DiscoveredDevice>();
            _discoverer.OnDeviceUpdated += (sender, found) => { updated.Enqueue(found); SimulatedRadio.Devices.Remove(device); };
            _discoverer.OnDeviceRemoved += (sender, found) => { removed.Enqueue(found); SimulatedRadio.Devices.Remove(device); };
            await _discoverer.ScanForDevicesAsync((int)ScanningType.Dual);

            // Its Classic and LE entries change together; the lookup for the second one fails.
            device.Name = "Renamed";
            // The handler removes the device after the first entry is updated, so only one update
            // is reported.
            Assert.Equal(new[] { "AB" }, updated.Select(found => found.Id));
            // The device is put back so that the out-of-range change can be looked up again for
            // the first entry.
            SimulatedRadio.Devices.Add(device);
            device.InRange = false;
            // The entry whose lookup failed is reported with the watcher's raw id and an UNKNOWN
            // connection type.
            Assert.Equal(new[] { ("AB", DiscoveredDevice.ConnectionTypeEnum.BT_CLASSIC), ("BluetoothLE#0000000000AB", DiscoveredDevice.ConnectionTypeEnum.UNKNOWN) },
                removed.Select(found => (found.Id, found.ConnectionType)));
            await _discoverer.StopScanForDevicesAsync();
        }

        [Fact]
        public async Task Scan_LowEnergyOnlyAndRefusedTypes()
        {
            AddClassic(0xC1);
            AddLowEnergy(0xE1, true, false);
            var found = new ConcurrentQueue<DiscoveredDevice>();
            var finished = new TaskCompletionSource<bool>();
            _discoverer.OnDeviceDiscovered += (sender, device) => found.Enqueue(device);
            _discoverer.OnScanFinished += (sender, args) => finished.TrySetResult(true);
            // Stopping before any scan has started fails.
            Assert.False((await _discoverer.StopScanForDevicesAsync()).Success);

            Assert.Equal((uint)ScanningType.LowEnergy, (await _discoverer.ScanForDevicesAsync((int)ScanningType.LowEnergy)).InitiatedScanType);
            await Within(finished);
            // The LE-only scan leaves out the Classic device C1.
            Assert.Equal(new[] { "E1" }, found.Select(device => device.Id));

            var unsupported = await _discoverer.ScanForDevicesAsync(99);
            Assert.False(unsupported.Success);
            Assert.Equal((uint)ScanResultErrorCode.ScanningModeNotSupported, unsupported.ErrorCode);
            // A type number outside the enum is refused as not supported. ScanningType.Unknown
            // gives UnknownError instead.
            Assert.Equal((uint)ScanResultErrorCode.UnknownError, (await _discoverer.ScanForDevicesAsync((int)ScanningType.Unknown)).ErrorCode);
        }

        [Fact]
        public async Task BondedDevices_ListsOnlyThePairedOnes()
        {
            AddClassic(0xC1).IsPaired = true;
            AddClassic(0xC2);
            AddLowEnergy(0xE1, true, false).IsPaired = true;

            var bonded = await _discoverer.GetBondedDevicesAsync();

            // Only the paired devices are listed, both the Classic one and the LE one. C2 is not
            // paired, so it is left out.
            Assert.Equal(new[] { "C1", "E1" }, bonded.Select(device => device.Id).OrderBy(id => id));
            Assert.All(bonded, device => Assert.True(device.Bonded));
        }
    }
}
