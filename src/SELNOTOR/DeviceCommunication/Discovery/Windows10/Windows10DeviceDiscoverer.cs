/*
 * Discovers Bluetooth devices through the Windows device enumeration API and reports them through
 * four events. GetAvailableScanTypesAsync and ScanForDevicesAsync both read the default adapter's
 * Classic and central-role support. ScanForDevicesAsync then picks one or two selector strings,
 * which StartBluetoothDeviceWatcher joins and hands to a single DeviceWatcher held in
 * _bluetoothDeviceWatcher. That watcher's Added, Updated and Removed callbacks turn each
 * DeviceInformation into a DiscoveredDevice and raise the matching event, and the watcher stops
 * itself once its first enumeration completes, which raises OnScanFinished.
 * StopScanForDevicesAsync acts on the same field, while GetBondedDevicesAsync is a separate
 * one-shot query for paired devices.
 */
#region Namespace & Using Statements

using SELNOTOR.DeviceCommunication.Discovery.Windows10.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELRELOR.DeviceCommunication.Discovery;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

#endregion

namespace SELNOTOR.DeviceCommunication.Discovery.Windows10
{
    public class Windows10DeviceDiscoverer : IDeviceDiscoverer
    {
        /// <summary>
        /// The one watcher shared by starting and stopping; every new scan replaces it, so only the
        /// latest scan can be stopped through StopScanForDevicesAsync.
        /// </summary>
        private DeviceWatcher _bluetoothDeviceWatcher;

        public event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        public event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        public event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        /// <summary>
        /// Raised from the watcher's Stopped event, so it fires both when a scan ends on its own
        /// after enumeration and after an explicit stop.
        /// </summary>
        public event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        public async Task<RequestAvailableScanTypesResult> GetAvailableScanTypesAsync()
        {
            // Holds ScanningType values cast to int; Automatic and Unknown are never added, since
            // they are requests rather than adapter abilities.
            var availableScanTypes = new List<int>();
            var bluetoothAdapter = await BluetoothAdapter.GetDefaultAsync();
            // Without an adapter the failure result leaves AvailableScanTypes unset, so callers
            // should check Success before reading it.
            if (bluetoothAdapter == null)
            {
                return new RequestAvailableScanTypesResult
                {
                    ErrorCode = (uint)ScanResultErrorCode.NoBluetoothAdapter,
                    ErrorMessage = "No available Bluetooth Adapter",
                    Success = false
                };
            }
            // An adapter supporting both roles yields [Classic, LowEnergy, Dual]; one with only
            // central-role support yields [LowEnergy].
            if (bluetoothAdapter.IsClassicSupported) availableScanTypes.Add((int)ScanningType.Classic);
            // Central-role support is what this class treats as the ability to scan for Low Energy
            // devices.
            if (bluetoothAdapter.IsCentralRoleSupported) availableScanTypes.Add((int)ScanningType.LowEnergy);
            if (bluetoothAdapter.IsClassicSupported && bluetoothAdapter.IsCentralRoleSupported) availableScanTypes.Add((int)ScanningType.Dual);
            return new RequestAvailableScanTypesResult
            {
                Success = true,
                AvailableScanTypes = availableScanTypes
            };
        }

        public async Task<ScanForDevicesResult> ScanForDevicesAsync(int preferredScanningType)
        {
            var bluetoothAdapter = await BluetoothAdapter.GetDefaultAsync();
            if (bluetoothAdapter == null)
            {
                return new ScanForDevicesResult
                {
                    ErrorCode = (uint)ScanResultErrorCode.NoBluetoothAdapter,
                    ErrorMessage = "No available Bluetooth Adapter",
                    Success = false
                };
            }
            // The switch is on the raw int, so any value outside the ScanningType cases falls to
            // the default branch and its number appears in the message.
            switch (preferredScanningType)
            {
                case (int)ScanningType.Classic:
                    if (!bluetoothAdapter.IsClassicSupported)
                    {
                        return new ScanForDevicesResult
                        {
                            ErrorCode = (uint)ScanResultErrorCode.ScanningModeNotSupported,
                            ErrorMessage = "Bluetooth Classic not supported",
                            Success = false
                        };
                    }
                    StartBluetoothClassicWatcher();
                    return new ScanForDevicesResult
                    {
                        InitiatedScanType = (uint) ScanningType.Classic,
                        Success = true
                    };
                case (int)ScanningType.LowEnergy:
                    if (!bluetoothAdapter.IsCentralRoleSupported)
                    {
                        return new ScanForDevicesResult
                        {
                            ErrorCode = (uint)ScanResultErrorCode.ScanningModeNotSupported,
                            ErrorMessage = "Bluetooth Low Energy not supported",
                            Success = false
                        };
                    }
                    StartBluetoothLeWatcher();
                    return new ScanForDevicesResult
                    {
                        InitiatedScanType = (uint)ScanningType.LowEnergy,
                        Success = true
                    };
                case (int)ScanningType.Dual:
                    if (!bluetoothAdapter.IsClassicSupported || !bluetoothAdapter.IsCentralRoleSupported)
                    {
                        return new ScanForDevicesResult
                        {
                            ErrorCode = (uint)ScanResultErrorCode.ScanningModeNotSupported,
                            ErrorMessage = "Dual Mode scanning not supported",
                            Success = false
                        };
                    }
                    StartBluetoothDualWatcher();
                    return new ScanForDevicesResult
                    {
                        InitiatedScanType = (uint)ScanningType.Dual,
                        Success = true
                    };
                // Automatic prefers Dual, then LowEnergy, then Classic, and InitiatedScanType
                // reports the mode that was actually started rather than Automatic.
                case (int)ScanningType.Automatic:
                    if (bluetoothAdapter.IsClassicSupported && bluetoothAdapter.IsCentralRoleSupported)
                    {
                        StartBluetoothDualWatcher();
                        return new ScanForDevicesResult
                        {
                            InitiatedScanType = (uint)ScanningType.Dual,
                            Success = true
                        };
                    }
                    
                    if (bluetoothAdapter.IsCentralRoleSupported)
                    {
                        StartBluetoothLeWatcher();
                        return new ScanForDevicesResult
                        {
                            InitiatedScanType = (uint)ScanningType.LowEnergy,
                            Success = true
                        };
                    }
                    
                    if (bluetoothAdapter.IsClassicSupported)
                    {
                        StartBluetoothClassicWatcher();
                        return new ScanForDevicesResult
                        {
                            InitiatedScanType = (uint)ScanningType.Classic,
                            Success = true
                        };
                    }
                    
                    // Reached only when the adapter supports neither Classic nor the central role.
                    return new ScanForDevicesResult
                    {
                        ErrorCode = (uint)ScanResultErrorCode.ScanningModeNotSupported,
                        ErrorMessage = "No scanning mode supported",
                        Success = false
                    };
                // Unknown is answered with UnknownError instead of the not-supported code the
                // default branch uses.
                case (int)ScanningType.Unknown:
                    return new ScanForDevicesResult
                    {
                        ErrorCode = (uint)ScanResultErrorCode.UnknownError,
                        ErrorMessage = "Unknown error",
                        Success = false
                    };
                default:
                    return new ScanForDevicesResult
                    {
                        ErrorCode = (uint)ScanResultErrorCode.ScanningModeNotSupported,
                        ErrorMessage = $"Unsupported scan type: {preferredScanningType}",
                        Success = false
                    };
            }
        }

        public async Task<StopScanForDevicesResult> StopScanForDevicesAsync()
        {
            // Created, EnumerationCompleted, Stopping, Stopped and Aborted all count as not
            // running, so a scan that has already stopped itself after enumeration also returns
            // this failure.
            if (_bluetoothDeviceWatcher == null || _bluetoothDeviceWatcher.Status != DeviceWatcherStatus.Started)
                return new StopScanForDevicesResult
                {
                    Success = false,
                    ErrorMessage = "Cannot stop: Scan not in progress",
                    ErrorCode = (uint) ScanResultErrorCode.ScanningModeNotSupported
                };
            
            // Stop only begins shutdown; the Stopped handler raises OnScanFinished later, after
            // this success result may already have been returned.
            _bluetoothDeviceWatcher.Stop();
            
            return new StopScanForDevicesResult
            {
                Success = true
            };
            
        }
        
        private void StartBluetoothLeWatcher()
        {
            // The Disconnected selector limits the watch to devices that are not currently
            // connected.
            StartBluetoothDeviceWatcher(new List<string>{BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected)});
        }
        private void StartBluetoothClassicWatcher()
        {
            StartBluetoothDeviceWatcher(new List<string>{BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected)});
        }
        private void StartBluetoothDualWatcher()
        {
            // Both selectors are passed so buildAQSFilter ORs them into one query covering LE and
            // Classic devices.
            StartBluetoothDeviceWatcher(new List<string>
            {
                BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected),
                BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected)
            });
        }
        
        private void StartBluetoothDeviceWatcher(List<string> AQSFilters)
        {
            //Stop existing device watcher
            if (_bluetoothDeviceWatcher != null && _bluetoothDeviceWatcher.Status == DeviceWatcherStatus.Started)
            {
                // The old watcher keeps its handlers, so its Stopped event still raises
                // OnScanFinished for the scan being replaced.
                _bluetoothDeviceWatcher.Stop();
            }
            
            //Create additional AQS properties
            var additionalProps = new List<string>
            {
                "System.Devices.AepService.ProtocolId",
                "System.Devices.Aep.SignalStrength"
            };
            
            //Create DeviceWatcher AQS filter using our filter set
            _bluetoothDeviceWatcher = DeviceInformation.CreateWatcher(buildAQSFilter(AQSFilters), additionalProps);

            //Setup Event Handlers
            _bluetoothDeviceWatcher.EnumerationCompleted += (sender, args) =>
            {
                // Stopping here makes each scan a single enumeration pass: devices that appear
                // after the initial enumeration are not reported, and the resulting Stopped event
                // signals the end of the scan.
                if (sender.Status != DeviceWatcherStatus.Stopped)
                {
                    sender.Stop();
                }
            };

            // Forwards the watcher as sender with empty event args, since ScanFinishedEventArgs
            // carries nothing set here.
            _bluetoothDeviceWatcher.Stopped += (sender, args) => OnScanFinished?.Invoke(sender, new ScanFinishedEventArgs());
            // Added args already carry the additional properties because the watcher was created
            // with them, so no re-query is needed here, unlike Removed and Updated.
            _bluetoothDeviceWatcher.Added += async (sender, args) => OnDeviceDiscovered?.Invoke(sender, await new DiscoveredDevice().FromDeviceInformation(args));
            _bluetoothDeviceWatcher.Removed += async (sender, args) =>
            {
                //To avoid seperate win32 library as outlined in SO: https://stackoverflow.com/questions/15950750/getting-the-native-device-information-when-scanning-for-bluetooth-le-devices-us
                //The Removed event does NOT respect the addlProperties, so they have to be explicitly reapplied when querying for information about the device
                DeviceInformation removedDevice;
                try
                {
                    // Querying with args.Kind resolves the id in the same kind of device object
                    // the watcher reported.
                    removedDevice = await DeviceInformation.CreateFromIdAsync(args.Id, additionalProps, args.Kind);
                }
                catch (Exception)
                {
                    // A device that is already gone is reported as an UNKNOWN entry keyed by its system id.
                    OnDeviceRemoved?.Invoke(sender, new DiscoveredDevice { Id = args.Id, ConnectionType = DiscoveredDevice.ConnectionTypeEnum.UNKNOWN });
                    return;
                }
                // When the re-query succeeds the removed device is reported with full details,
                // including the re-requested properties.
                OnDeviceRemoved?.Invoke(sender, await new DiscoveredDevice().FromDeviceInformation(removedDevice));
            };
            _bluetoothDeviceWatcher.Updated += async (sender, args) =>
            {
                //To avoid seperate win32 library as outlined in SO: https://stackoverflow.com/questions/15950750/getting-the-native-device-information-when-scanning-for-bluetooth-le-devices-us
                //The Updated event does NOT respect the addlProperties, so they have to be explicitly reapplied when querying for information about the device
                DeviceInformation updatedDevice;
                try
                {
                    // Unlike Removed, a failed re-query here drops the notification, so
                    // OnDeviceUpdated is raised only for devices that can still be resolved.
                    updatedDevice = await DeviceInformation.CreateFromIdAsync(args.Id, additionalProps, args.Kind);
                }
                catch (Exception)
                {
                    // The device is already gone, so the update is skipped.
                    return;
                }
                OnDeviceUpdated?.Invoke(sender, await new DiscoveredDevice().FromDeviceInformation(updatedDevice));
            };
            
            // Start is called only after every handler is attached, so the first Added
            // notifications already have a subscriber.
            _bluetoothDeviceWatcher.Start();
        }

        private string buildAQSFilter(List<string> aqsFilters)
        {
            // An empty list gives an empty filter string, which is passed on unchanged to the
            // watcher or query.
            if (aqsFilters.Count == 0)
                return string.Empty;
            // A single selector is returned unwrapped, without parentheses.
            if (aqsFilters.Count == 1)
                return aqsFilters[0];

            // Each selector is parenthesised so its own conditions stay grouped; ["A","B","C"]
            // becomes "(A) OR (B) OR (C)".
            var filter = $"({aqsFilters[0]})";
            for (var i = 1; i < aqsFilters.Count; i++)
            {
                filter += $" OR ({aqsFilters[i]})";
            }

            return filter;
        } 
        
        public async Task<List<DiscoveredDevice>> GetBondedDevicesAsync()
        {
            // Selects paired LE and Classic devices with no connection-state filter, so connected
            // and disconnected bonded devices are both returned.
            var filters = new List<string>
            {
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                BluetoothDevice.GetDeviceSelectorFromPairingState(true)
            };

            // FindAllAsync returns one snapshot and uses neither the watcher nor the events, and
            // no adapter check is made first.
            var devInfo = await DeviceInformation.FindAllAsync(
                buildAQSFilter(filters),
                new List<string> { "System.Devices.AepService.ProtocolId", "System.Devices.Aep.SignalStrength" }
            );

            var bondedDevices = new List<DiscoveredDevice>();
            foreach (var dev in devInfo)
            {
                var discoveredDevice = await new DiscoveredDevice().FromDeviceInformation(dev);
                // Bonded is set after conversion because the pairing-state selector already
                // guarantees every result is paired.
                discoveredDevice.Bonded = true;
                bondedDevices.Add(discoveredDevice);
            }

            return bondedDevices;
        }
    }
}
