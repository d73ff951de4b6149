// Stand-in for a dive computer in range of the simulated radio: it echoes every socket write and,
// once notifications are on, every GATT value written to it. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;

namespace Windows.Devices.Bluetooth
{
    public class SimulatedDevice
    {
        private string _name;
        private int _signalStrength;
        private bool _inRange = true;

        public ulong Address { get; set; }
        public bool IsClassic { get; set; }
        public bool IsLowEnergy { get; set; }
        public uint ClassOfDevice { get; set; }
        public bool IsPaired { get; set; }
        public string Pin { get; set; } = "0000";
        public DevicePairingKinds PairingKind { get; set; } = DevicePairingKinds.ProvidePin;
        public bool HasSerialPort { get; set; }

        /// <summary>Service UUID to the UUIDs of its characteristics.</summary>
        public Dictionary<Guid, Guid[]> GattServices { get; set; } = new Dictionary<Guid, Guid[]>();

        public ushort MaxPduSize { get; set; } = 20;

        /// <summary>Each GATT value and each socket write that reached the device, in order.</summary>
        public List<byte[]> Written { get; } = new List<byte[]>();

        /// <summary>Setting it while a scan runs updates the scan.</summary>
        public string Name
        {
            get => _name;
            set { _name = value; SimulatedRadio.RaiseDeviceChanged(this, _inRange); }
        }

        /// <summary>Setting it while a scan runs updates the scan.</summary>
        public int SignalStrength
        {
            get => _signalStrength;
            set { _signalStrength = value; SimulatedRadio.RaiseDeviceChanged(this, _inRange); }
        }

        /// <summary>Leaving range drops the device's links and removes it from a running scan.</summary>
        public bool InRange
        {
            get => _inRange;
            set
            {
                var wasInRange = _inRange;
                _inRange = value;
                if (!value)
                {
                    DropClassicLink();
                    DropLowEnergyLink();
                }
                SimulatedRadio.RaiseDeviceChanged(this, wasInRange);
            }
        }

        internal bool ClassicConnected { get; private set; }
        internal bool LowEnergyConnected { get; private set; }
        internal event Action ClassicStatusChanged;
        internal event Action LowEnergyStatusChanged;
        private EchoStream _socketStream;
        private readonly HashSet<object> _lowEnergyHolders = new HashSet<object>();

        internal bool Speaks(bool lowEnergy) => lowEnergy ? IsLowEnergy : IsClassic;

        internal EchoStream OpenClassicLink()
        {
            DropClassicLink();
            _socketStream = new EchoStream(this);
            ClassicConnected = true;
            ClassicStatusChanged?.Invoke();
            return _socketStream;
        }

        internal void DropClassicLink()
        {
            if (!ClassicConnected)
                return;
            ClassicConnected = false;
            _socketStream?.Close();
            ClassicStatusChanged?.Invoke();
        }

        /// <summary>The LE link stays up while any device object that reached the services holds it.</summary>
        internal void OpenLowEnergyLink(object holder)
        {
            _lowEnergyHolders.Add(holder);
            if (LowEnergyConnected)
                return;
            LowEnergyConnected = true;
            LowEnergyStatusChanged?.Invoke();
        }

        internal void ReleaseLowEnergyLink(object holder)
        {
            if (_lowEnergyHolders.Remove(holder) && _lowEnergyHolders.Count == 0)
                DropLowEnergyLink();
        }

        internal void DropLowEnergyLink()
        {
            _lowEnergyHolders.Clear();
            if (!LowEnergyConnected)
                return;
            LowEnergyConnected = false;
            LowEnergyStatusChanged?.Invoke();
        }
    }
}
