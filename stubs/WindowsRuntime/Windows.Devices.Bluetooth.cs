// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth namespace, on the simulated radio;
// only what the library calls. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public enum BluetoothCacheMode
    {
        /// <summary>
        /// This stub has only Uncached, whereas the Windows enum also has Cached = 0.
        /// </summary>
        Uncached = 1
    }

    public enum BluetoothError
    {
        /// <summary>
        /// This stub has only Success, whereas the Windows enum also has failure values such as
        /// RadioNotAvailable and DeviceNotConnected.
        /// </summary>
        Success = 0
    }

    public class BluetoothClassOfDevice
    {
        internal BluetoothClassOfDevice(uint rawValue) => RawValue = rawValue;

        public uint RawValue { get; }
    }

    public class BluetoothAdapter
    {
        public bool IsClassicSupported { get; private set; }
        public bool IsCentralRoleSupported { get; private set; }

        public static Task<BluetoothAdapter> GetDefaultAsync() => Task.FromResult(!SimulatedRadio.HasAdapter ? null : new BluetoothAdapter
        {
            IsClassicSupported = SimulatedRadio.IsClassicSupported,
            IsCentralRoleSupported = SimulatedRadio.IsCentralRoleSupported
        });
    }

    /// <summary>A Classic device; every object for one address shares that device's state.</summary>
    public class BluetoothDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothDevice(SimulatedDevice device)
        {
            _device = device;
            DeviceInformation = new DeviceInformation(device, false, Array.Empty<string>());
            device.ClassicStatusChanged += () => ConnectionStatusChanged?.Invoke(this, null);
        }

        public event TypedEventHandler<BluetoothDevice, object> ConnectionStatusChanged;

        public ulong BluetoothAddress => _device.Address;
        public BluetoothClassOfDevice ClassOfDevice => new BluetoothClassOfDevice(_device.ClassOfDevice);
        public BluetoothConnectionStatus ConnectionStatus => _device.ClassicConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        public DeviceInformation DeviceInformation { get; }

        public static Task<BluetoothDevice> FromBluetoothAddressAsync(ulong address) => Task.FromResult(Open(SimulatedRadio.Find(address)));

        public static Task<BluetoothDevice> FromIdAsync(string deviceId) => Task.FromResult(Open(SimulatedRadio.FromId(deviceId, false)));

        private static BluetoothDevice Open(SimulatedDevice device) => device != null && device.IsClassic ? new BluetoothDevice(device) : null;

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus) =>
            SimulatedRadio.Selector(false, "IsConnected", connectionStatus == BluetoothConnectionStatus.Connected);

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => SimulatedRadio.Selector(false, "IsPaired", pairingState);

        /// <summary>The serial port service is found once the device is paired and has one.</summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId)
        {
            var services = new List<RfcommDeviceService>();
            if (_device.IsPaired && _device.HasSerialPort && serviceId.Uuid == RfcommServiceId.SerialPort.Uuid)
                services.Add(new RfcommDeviceService(_device, serviceId));
            return Task.FromResult(new RfcommDeviceServicesResult(BluetoothError.Success, services));
        }

        /// <summary>The Classic link is its socket's, so it stays up.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>An LE device; every object for one address shares that device's state.</summary>
    public class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothLEDevice(SimulatedDevice device)
        {
            _device = device;
            DeviceInformation = new DeviceInformation(device, true, Array.Empty<string>());
            device.LowEnergyStatusChanged += () => ConnectionStatusChanged?.Invoke(this, null);
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public ulong BluetoothAddress => _device.Address;
        public BluetoothConnectionStatus ConnectionStatus => _device.LowEnergyConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        public DeviceInformation DeviceInformation { get; }

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) => Task.FromResult(Open(SimulatedRadio.Find(bluetoothAddress)));

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) => Task.FromResult(Open(SimulatedRadio.FromId(deviceId, true)));

        private static BluetoothLEDevice Open(SimulatedDevice device) => device != null && device.IsLowEnergy ? new BluetoothLEDevice(device) : null;

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus) =>
            SimulatedRadio.Selector(true, "IsConnected", connectionStatus == BluetoothConnectionStatus.Connected);

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => SimulatedRadio.Selector(true, "IsPaired", pairingState);

        /// <summary>Reaching the device's services connects its LE link.</summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (!_device.InRange)
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));
            _device.OpenLowEnergyLink(this);
            var services = _device.GattServices.Select(service => new GattDeviceService(_device, service.Key, service.Value)).ToList();
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        public void Dispose() => _device.ReleaseLowEnergyLink(this);
    }
}
