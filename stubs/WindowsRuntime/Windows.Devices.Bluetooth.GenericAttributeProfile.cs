// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.GenericAttributeProfile namespace,
// on the simulated radio: once notifications are on, a device sends back every value written to
// it. Only what the library calls; it is not the Windows Runtime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse = 1
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status) => Status = status;

        public GattCommunicationStatus Status { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue) => CharacteristicValue = characteristicValue;

        public IBuffer CharacteristicValue { get; }
    }

    public class GattSession
    {
        private readonly SimulatedDevice _device;

        internal GattSession(SimulatedDevice device) => _device = device;

        /// <summary>
        /// This stub only stores MaintainConnection, whereas in Windows setting it to true keeps
        /// the LE connection open.
        /// </summary>
        public bool MaintainConnection { get; set; }
        public ushort MaxPduSize => _device.MaxPduSize;
    }

    public class GattDeviceService : IDisposable
    {
        private readonly Guid[] _characteristics;

        internal GattDeviceService(SimulatedDevice device, Guid uuid, Guid[] characteristics)
        {
            Device = device;
            Uuid = uuid;
            _characteristics = characteristics;
            Session = new GattSession(device);
        }

        internal SimulatedDevice Device { get; }
        public Guid Uuid { get; }
        public GattSession Session { get; }

        internal bool Reachable => Device.InRange && Device.LowEnergyConnected;

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            if (!Reachable)
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
            // cacheMode is ignored here, whereas in Windows Uncached reads the characteristics
            // from the device.
            var found = _characteristics.Where(uuid => uuid == characteristicUuid).Select(uuid => new GattCharacteristic(this, uuid)).ToList();
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        /// <summary>The stand-in's LE link is held by the device object, not by its services.</summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private GattClientCharacteristicConfigurationDescriptorValue _configuration;

        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            Service = service;
            Uuid = uuid;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Guid Uuid { get; }
        public GattDeviceService Service { get; }

        public async Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) =>
            (await WriteClientCharacteristicConfigurationDescriptorWithResultAsync(clientCharacteristicConfigurationDescriptorValue)).Status;

        public Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!Service.Reachable)
                return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Unreachable));
            // The descriptor value is kept only in this object and is not written to the device,
            // as Windows would do.
            _configuration = clientCharacteristicConfigurationDescriptorValue;
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        /// <summary>The device keeps the value and, with notifications on, sends it back.</summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!Service.Reachable)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            var bytes = value.ToArray();
            Service.Device.Written.Add(bytes);
            // In Windows, ValueChanged fires on notifications the device sends. In this stub, each
            // written value is raised straight back, inside the write call and before
            // WriteValueAsync returns.
            if (_configuration != GattClientCharacteristicConfigurationDescriptorValue.None)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(bytes.AsBuffer()));
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
