// Stand-in for the Windows 10 Bluetooth radio: a simulated adapter and the dive computers in its
// range, which tests, the example and any caller fill. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Windows.Devices.Bluetooth
{
    public static class SimulatedRadio
    {
        internal static readonly Guid ClassicProtocolId = Guid.Parse("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
        internal static readonly Guid LowEnergyProtocolId = Guid.Parse("bb7bb05e-5972-42b5-94fc-76eaa7084d49");

        public static bool HasAdapter { get; set; } = true;
        public static bool IsClassicSupported { get; set; } = true;
        public static bool IsCentralRoleSupported { get; set; } = true;

        /// <summary>How long a scan's enumeration lasts.</summary>
        public static int InquiryMilliseconds { get; set; } = 300;

        public static List<SimulatedDevice> Devices { get; } = new List<SimulatedDevice>();

        /// <summary>Raised with the device and whether it was in range before the change.</summary>
        internal static event Action<SimulatedDevice, bool> DeviceChanged;

        public static void Reset()
        {
            HasAdapter = IsClassicSupported = IsCentralRoleSupported = true;
            InquiryMilliseconds = 300;
            Devices.Clear();
            DeviceChanged = null;
        }

        internal static void RaiseDeviceChanged(SimulatedDevice device, bool wasInRange)
        {
            if (Devices.Contains(device))
                DeviceChanged?.Invoke(device, wasInRange);
        }

        internal static SimulatedDevice Find(ulong address) => Devices.ToArray().FirstOrDefault(device => device.Address == address);

        internal static string DeviceId(SimulatedDevice device, bool lowEnergy) => (lowEnergy ? "BluetoothLE#" : "Bluetooth#") + device.Address.ToString("X12");

        /// <summary>The device of that kind that the id names, or null.</summary>
        internal static SimulatedDevice FromId(string id, bool lowEnergy)
        {
            var parts = (id ?? "").Split('#');
            if (parts.Length != 2 || parts[0] != (lowEnergy ? "BluetoothLE" : "Bluetooth")
                || !ulong.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address))
                return null;
            var device = Find(address);
            return device != null && device.Speaks(lowEnergy) ? device : null;
        }

        internal static string Selector(bool lowEnergy, string property, bool value) =>
            $"System.Devices.Aep.ProtocolId:=\"{{{(lowEnergy ? LowEnergyProtocolId : ClassicProtocolId)}}}\" AND System.Devices.Aep.{property}:={value}";

        /// <summary>
        /// Whether the device, seen as Classic or LE, matches a filter of selectors, each maybe in
        /// parentheses, joined by " OR ".
        /// </summary>
        internal static bool Matches(string filter, SimulatedDevice device, bool lowEnergy)
        {
            return device.Speaks(lowEnergy) && filter.Split(" OR ").Any(selector =>
                selector.Trim().TrimStart('(').TrimEnd(')').Split(" AND ").All(term =>
                {
                    var parts = term.Split(":=");
                    var value = parts[1].Trim().Trim('"');
                    switch (parts[0].Trim())
                    {
                        case "System.Devices.Aep.ProtocolId":
                            return Guid.Parse(value) == (lowEnergy ? LowEnergyProtocolId : ClassicProtocolId);
                        case "System.Devices.Aep.IsConnected":
                            return bool.Parse(value) == (lowEnergy ? device.LowEnergyConnected : device.ClassicConnected);
                        case "System.Devices.Aep.IsPaired":
                            return bool.Parse(value) == device.IsPaired;
                        default:
                            throw new ArgumentException($"Unknown filter term [{term}]");
                    }
                }));
        }
    }
}
