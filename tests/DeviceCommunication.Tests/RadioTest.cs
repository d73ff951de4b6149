/*
 * Gives the tests a base class that empties the static simulated radio and fills it with Bluetooth
 * devices. Tests build devices with AddClassic or AddLowEnergy, which register them in
 * SimulatedRadio.Devices, and await callback results through Within.
 */
using System;
using System.Threading.Tasks;
using Assets.Scripts.DeviceCommunication;
using Windows.Devices.Bluetooth;
using Xunit;

// The simulated radio is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceCommunication.Tests
{
    /// <summary>
    /// Resets the simulated radio before each test and puts dive computers in it.
    /// </summary>
    public abstract class RadioTest
    {
        /// <summary>
        /// Parsed once so that tests can use them as keys for GATT services and characteristics.
        /// </summary>
        protected static readonly Guid PchmpService = Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP);
        protected static readonly Guid PchmpCharacteristic = Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_PCHMP_UP);
        protected static readonly Guid LegacyService = Guid.Parse(Constants.BtleUuids.SERVICE_LEGACY);
        protected static readonly Guid LegacyCharacteristic = Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_LEGACY);

        /// <summary>
        /// xUnit builds a new instance for every test, so the radio is reset before each one.
        /// </summary>
        protected RadioTest() => SimulatedRadio.Reset();

        protected static SimulatedDevice AddClassic(ulong address, string name = "Classic")
        {
            var device = new SimulatedDevice { Address = address, Name = name, IsClassic = true, HasSerialPort = true, SignalStrength = -40 };
            SimulatedRadio.Devices.Add(device);
            return device;
        }

        /// <summary>
        /// The flags choose which GATT services the device exposes, and with both false it has
        /// none.
        /// </summary>
        protected static SimulatedDevice AddLowEnergy(ulong address, bool pchmp, bool legacy, string name = "LE")
        {
            var device = new SimulatedDevice { Address = address, Name = name, IsLowEnergy = true, SignalStrength = -60 };
            if (pchmp)
                device.GattServices[PchmpService] = new[] { PchmpCharacteristic };
            if (legacy)
                device.GattServices[LegacyService] = new[] { LegacyCharacteristic };
            SimulatedRadio.Devices.Add(device);
            return device;
        }

        /// <summary>
        /// Throws a TimeoutException after five seconds instead of hanging when the source never
        /// completes.
        /// </summary>
        protected static Task<T> Within<T>(TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
