using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using System;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace SELNOTOR.DeviceCommunication.Discovery.Windows10.Extensions
{
    /// <summary>
    /// Converts a discovery result into a DiscoveredDevice. Any failed lookup falls back to an
    /// UNKNOWN entry keyed by the system device id.
    /// </summary>
    public static class DiscoveredDeviceExtensions
    {
        private const string BT_CLASSIC_PROTOCOL_ID = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
        private const string BT_LE_PROTOCOL_ID = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";

		public static async Task<DiscoveredDevice> FromDeviceInformation(this DiscoveredDevice discoveredDevice, DeviceInformation deviceInformation)
		{
			// Unpaired BT Classic devices appear as unknown.
			// This is a dirty way to get the BT address for a paired BT Classic device.

			// Classic Bluetooth device.
			if (deviceInformation.Properties.ContainsKey("System.Devices.AepService.ProtocolId"))
			{
				// This value is cast to Guid? below, so a null value falls back, while a present
				// value that is not a Guid throws instead of falling back.
				Object protocolValue = deviceInformation.Properties["System.Devices.AepService.ProtocolId"];

				// Get signal strength if available.
				int signalStrength = 0;
				// Signal strength stays 0 when the property is missing or null.
				if (deviceInformation.Properties.ContainsKey("System.Devices.Aep.SignalStrength") && deviceInformation.Properties["System.Devices.Aep.SignalStrength"] != null)
					signalStrength = (int)deviceInformation.Properties["System.Devices.Aep.SignalStrength"];

				// Classic device
				if ((Guid?)protocolValue == Guid.Parse(BT_CLASSIC_PROTOCOL_ID))
				{
					// FromIdAsync can fail for devices the system cannot open. The catch keeps
					// discovery going with an UNKNOWN entry that has no address or signal
					// strength.
					try
					{
						// Attempt to create a device using the ID.
						using BluetoothDevice foundDevice = await BluetoothDevice.FromIdAsync(deviceInformation.Id);

						// Create a new DiscoveredDevice using the device's Bluetooth address.
						return new DiscoveredDevice()
						{
							Id = foundDevice.BluetoothAddress.ToString("X"),
							Name = deviceInformation.Name,
							Bonded = deviceInformation.Pairing.IsPaired,
							Connected = foundDevice.ConnectionStatus == BluetoothConnectionStatus.Connected,
							ConnectionType = DiscoveredDevice.ConnectionTypeEnum.BT_CLASSIC,
							SignalStrength = signalStrength
						};
					}
					catch (Exception e)
					{
						return new DiscoveredDevice()
						{
							Id = deviceInformation.Id,
							Name = deviceInformation.Name,
							Bonded = deviceInformation.Pairing.IsPaired,
							ConnectionType = DiscoveredDevice.ConnectionTypeEnum.UNKNOWN
						};
					}
				}

				// BLE device in disguise
				if ((Guid?)protocolValue == Guid.Parse(BT_LE_PROTOCOL_ID))
				{
					try
					{
						// As in the classic branch, the address becomes uppercase hex with no
						// separators, e.g. 0xA1B2C3 gives "A1B2C3".
						using BluetoothLEDevice foundDevice = await BluetoothLEDevice.FromIdAsync(deviceInformation.Id);

						// Create a new DiscoveredDevice using the device's Bluetooth address.
						return new DiscoveredDevice()
						{
							Id = foundDevice.BluetoothAddress.ToString("X"),
							Name = deviceInformation.Name,
							Bonded = deviceInformation.Pairing.IsPaired,
							Connected = foundDevice.ConnectionStatus == BluetoothConnectionStatus.Connected,
							ConnectionType = DiscoveredDevice.ConnectionTypeEnum.BTLE,
							SignalStrength = signalStrength
						};
					}
					catch (Exception e)
					{
						return new DiscoveredDevice()
						{
							Id = deviceInformation.Id,
							Name = deviceInformation.Name,
							Bonded = deviceInformation.Pairing.IsPaired,
							ConnectionType = DiscoveredDevice.ConnectionTypeEnum.UNKNOWN
						};
					}
				}
			}

			// Reached when there is no protocol id property, or it matches neither Bluetooth
			// protocol id.
			return new DiscoveredDevice()
			{
				Id = deviceInformation.Id,
				Name = deviceInformation.Name,
				Bonded = deviceInformation.Pairing.IsPaired,
				ConnectionType = DiscoveredDevice.ConnectionTypeEnum.UNKNOWN
			};
		}
    }
}
