/*
 * Declares device discovery: callers ask which scan types are available, start a scan with a
 * preferred type and stop it, while found, updated and removed devices and the scan's end arrive
 * as events.
 */
using System;
using System.Threading.Tasks;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.Discovery {
    public interface IDeviceDiscoverer {
        event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        Task<RequestAvailableScanTypesResult> GetAvailableScanTypesAsync();
        Task<ScanForDevicesResult> ScanForDevicesAsync(int preferredScanType);
        Task<StopScanForDevicesResult> StopScanForDevicesAsync();
    }
}
