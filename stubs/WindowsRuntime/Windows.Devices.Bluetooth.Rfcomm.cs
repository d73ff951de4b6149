// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth.Rfcomm namespace, on the simulated
// radio; only what the library calls. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId(Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"));

        public Guid Uuid { get; }
    }

    public class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(BluetoothError error, IReadOnlyList<RfcommDeviceService> services)
        {
            Error = error;
            Services = services;
        }

        public BluetoothError Error { get; }
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    /// <summary>A service whose host name leads a StreamSocket back to its device.</summary>
    public class RfcommDeviceService
    {
        internal RfcommDeviceService(SimulatedDevice device, RfcommServiceId serviceId)
        {
            ServiceId = serviceId;
            ConnectionHostName = new HostName(device.Address.ToString("X12"));
            ConnectionServiceName = "Bluetooth#" + serviceId.Uuid.ToString("B");
        }

        public RfcommServiceId ServiceId { get; }
        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }
    }
}
