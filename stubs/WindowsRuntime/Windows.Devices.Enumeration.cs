// Stand-in for the Windows Runtime's Windows.Devices.Enumeration namespace: device queries,
// watchers and pairing on the simulated radio. Only what the library calls; it is not the
// Windows Runtime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public enum DeviceWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 5
    }

    [Flags]
    public enum DevicePairingKinds : uint
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    public enum DevicePairingProtectionLevel
    {
        EncryptionAndAuthentication = 3
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0,
        NotReadyToPair = 1,
        AlreadyPaired = 3,
        AuthenticationNotAllowed = 8,
        AuthenticationFailure = 9,
        RejectedByHandler = 17
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired = 0,
        AlreadyUnpaired = 1
    }

    /// <summary>What the system knows of a device seen as Classic or as LE.</summary>
    public class DeviceInformation
    {
        internal DeviceInformation(SimulatedDevice device, bool lowEnergy, IEnumerable<string> additionalProperties)
        {
            Id = SimulatedRadio.DeviceId(device, lowEnergy);
            Name = device.Name;
            Pairing = new DeviceInformationPairing(device);
            var properties = new Dictionary<string, object>();
            foreach (var property in additionalProperties)
            {
                if (property == "System.Devices.AepService.ProtocolId")
                    properties[property] = lowEnergy ? SimulatedRadio.LowEnergyProtocolId : SimulatedRadio.ClassicProtocolId;
                else if (property == "System.Devices.Aep.SignalStrength")
                    properties[property] = device.SignalStrength;
            }
            Properties = properties;
        }

        public string Id { get; }
        public string Name { get; }
        /// <summary>
        /// This stub always gives AssociationEndpoint, whatever the device. In the Windows Runtime,
        /// Kind tells which kind of object the information describes.
        /// </summary>
        public DeviceInformationKind Kind => DeviceInformationKind.AssociationEndpoint;
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>Every device matching the filter that the system knows, in range or not.</summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(Matching(aqsFilter, additionalProperties, SimulatedRadio.Devices.ToArray()).ToList());

        /// <summary>
        /// This stub ignores the kind argument and looks the id up first as an LE device, then as
        /// Classic. The Windows Runtime uses the kind to read the id as that kind of object.
        /// </summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            var device = SimulatedRadio.FromId(deviceId, true);
            var lowEnergy = device != null;
            device ??= SimulatedRadio.FromId(deviceId, false);
            if (device == null)
                return Task.FromException<DeviceInformation>(new ArgumentException($"No device has the id [{deviceId}]"));
            return Task.FromResult(new DeviceInformation(device, lowEnergy, additionalProperties));
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties) => new DeviceWatcher(aqsFilter, additionalProperties.ToList());

        internal static IEnumerable<DeviceInformation> Matching(string aqsFilter, IEnumerable<string> additionalProperties, IEnumerable<SimulatedDevice> devices) =>
            from device in devices
            from lowEnergy in new[] { false, true }
            where SimulatedRadio.Matches(aqsFilter, device, lowEnergy)
            select new DeviceInformation(device, lowEnergy, additionalProperties);
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(DeviceInformation deviceInformation)
        {
            Id = deviceInformation.Id;
            Kind = deviceInformation.Kind;
        }

        public string Id { get; }
        public DeviceInformationKind Kind { get; }
    }

    public class DeviceInformationPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationPairing(SimulatedDevice device)
        {
            _device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool IsPaired => _device.IsPaired;
        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            var wasPaired = _device.IsPaired;
            _device.IsPaired = false;
            return Task.FromResult(new DeviceUnpairingResult(wasPaired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired));
        }
    }

    public class DeviceInformationCustomPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationCustomPairing(SimulatedDevice device) => _device = device;

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// Asks the handler through PairingRequested for the device's pairing kind; the device is
        /// paired only when the handler accepts, with the device's PIN where it must provide one.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            var status = DevicePairingResultStatus.Paired;
            if (_device.IsPaired)
                status = DevicePairingResultStatus.AlreadyPaired;
            else if (!_device.InRange)
                status = DevicePairingResultStatus.NotReadyToPair;
            else if ((pairingKindsSupported & _device.PairingKind) == 0)
                status = DevicePairingResultStatus.AuthenticationNotAllowed;
            else
            {
                var request = new DevicePairingRequestedEventArgs(_device.PairingKind, _device.PairingKind == DevicePairingKinds.ProvidePin ? "" : _device.Pin);
                PairingRequested?.Invoke(this, request);
                if (!request.Accepted)
                    status = DevicePairingResultStatus.RejectedByHandler;
                else if (_device.PairingKind == DevicePairingKinds.ProvidePin && request.AcceptedPin != _device.Pin)
                    status = DevicePairingResultStatus.AuthenticationFailure;
                else
                    _device.IsPaired = true;
            }
            return Task.FromResult(new DevicePairingResult(status));
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind, string pin)
        {
            PairingKind = pairingKind;
            Pin = pin;
        }

        internal bool Accepted { get; private set; }
        internal string AcceptedPin { get; private set; }

        public DevicePairingKinds PairingKind { get; }
        public string Pin { get; }

        public void Accept() => Accepted = true;

        public void Accept(string pin)
        {
            Accepted = true;
            AcceptedPin = pin;
        }
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;

        public DevicePairingResultStatus Status { get; }
    }

    public class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;

        public DeviceUnpairingResultStatus Status { get; }
    }

    /// <summary>
    /// Start reports the matching devices in range on another thread, then EnumerationCompleted
    /// after the radio's inquiry time; while started it follows changes to matching devices.
    /// </summary>
    public class DeviceWatcher
    {
        private readonly string _filter;
        private readonly List<string> _additionalProperties;
        private readonly object _statusLock = new object();

        internal DeviceWatcher(string filter, List<string> additionalProperties)
        {
            _filter = filter;
            _additionalProperties = additionalProperties;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public DeviceWatcherStatus Status { get; private set; }

        /// <summary>
        /// In this stub Status stays Started after EnumerationCompleted. The Windows Runtime moves
        /// it to EnumerationCompleted.
        /// </summary>
        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            SimulatedRadio.DeviceChanged += OnDeviceChanged;
            Task.Run(async () =>
            {
                var inRange = SimulatedRadio.Devices.ToArray().Where(device => device.InRange);
                foreach (var deviceInformation in DeviceInformation.Matching(_filter, _additionalProperties, inRange))
                {
                    if (Status == DeviceWatcherStatus.Started)
                        Added?.Invoke(this, deviceInformation);
                }
                await Task.Delay(SimulatedRadio.InquiryMilliseconds);
                if (Status == DeviceWatcherStatus.Started)
                    EnumerationCompleted?.Invoke(this, null);
            });
        }

        /// <summary>
        /// Here Status goes straight from Started to Stopped. The Windows Runtime passes through a
        /// Stopping state in between.
        /// </summary>
        public void Stop()
        {
            lock (_statusLock)
            {
                if (Status != DeviceWatcherStatus.Started)
                    return;
                Status = DeviceWatcherStatus.Stopped;
            }
            SimulatedRadio.DeviceChanged -= OnDeviceChanged;
            Stopped?.Invoke(this, null);
        }

        private void OnDeviceChanged(SimulatedDevice device, bool wasInRange)
        {
            if (Status != DeviceWatcherStatus.Started || !(wasInRange || device.InRange))
                return;
            foreach (var deviceInformation in DeviceInformation.Matching(_filter, _additionalProperties, new[] { device }))
            {
                if (!wasInRange)
                    Added?.Invoke(this, deviceInformation);
                else if (!device.InRange)
                    Removed?.Invoke(this, new DeviceInformationUpdate(deviceInformation));
                else
                    Updated?.Invoke(this, new DeviceInformationUpdate(deviceInformation));
            }
        }
    }
}
