using System;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;

namespace SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10
{
    /// <summary>
    /// Provides Pairing and Unpairing for bluetooth devices.
    /// </summary>
    public static class Windows10DevicePairing
    {
        /// <summary>
        /// Pair a device through bluetooth or bluetooth LE.
        /// </summary>
        /// <param name="addressString">Hex-Address of the device.</param>
        /// <param name="connectionType">1 = Bluetooth, 2 = BluetoothLE</param>
        /// <returns>Whether or not it was successful</returns>
        public static async Task<TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult> PairDeviceAsync(string addressString, int connectionType, Func<string,string> getBTLEPinFunc)
        {
            // HexNumber accepts plain hex digits only, so an address with a "0x" prefix or with
            // colon separators fails to parse here.
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out ulong address))
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorMessage = "Could not parse address [" + addressString + "]", ErrorCode = 1 };

            if (connectionType == ConnectionType.BT_CLASSIC)
            {
                using var device = await BluetoothDevice.FromBluetoothAddressAsync(address);
                if (device == null)
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Could not find the device. Cannot pair." };
                // Classic devices are offered only ProvidePin, and the fixed PIN is accepted
                // without asking the caller.
                var result = await PairDevice(device.DeviceInformation, DevicePairingKinds.ProvidePin, (pairing, eventArgs) =>
                {
                    //This method is using a fixed pin. No authentication nessecary.
                    eventArgs.Accept("0000");
                });
                // A device that was already paired counts as success, so calling this again for a
                // paired device is harmless.
                if (result != null && (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired))
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = true };
                else
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = $"Could not pair the device. Try pairing from settings({result?.Status})" };

            }
            else if (connectionType == ConnectionType.BT_LE)
            {
                using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                if (device == null)
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Could not find the device. Cannot pair." };
                // Only ConfirmPinMatch and ProvidePin are requested, but the handler below also
                // answers ConfirmOnly and DisplayPin in case the request arrives with those kinds.
                var result = await PairDevice(device.DeviceInformation, DevicePairingKinds.ConfirmPinMatch | DevicePairingKinds.ProvidePin, async (pairing, eventArgs) =>
                {
                    switch (eventArgs.PairingKind)
                    {
                        case DevicePairingKinds.ConfirmOnly:
                            // Windows itself will pop the confirmation dialog as part of "consent" if this is running on Desktop or Mobile
                            // If this is an App for 'Windows IoT Core' where there is no Windows Consent UX, you may want to provide your own confirmation.
                            System.Console.WriteLine("Confirm Only.");
                            eventArgs.Accept();
                            break;

                        case DevicePairingKinds.DisplayPin:
                            // We just show the PIN on this side. The ceremony is actually completed when the user enters the PIN
                            // on the target device. We automatically accept here since we can't really tell from the caller if 
                            // the PIN was displayed correctly and/or the user actually entered it on the target device. 
                            System.Console.WriteLine("Display pin... not supported");
                            eventArgs.Accept();
                            break;

                        case DevicePairingKinds.ProvidePin:
                            // A PIN may be shown on the target device and the user needs to enter the matching PIN on 
                            // this Windows device.
                            System.Console.WriteLine("Provide Pin.");
                            // The caller receives the parsed address as uppercase hex without
                            // leading zeros, so input "0a1b" is passed on as "A1B". The returned
                            // PIN is accepted as given.
                            var pin = getBTLEPinFunc.Invoke(address.ToString("X"));
                            eventArgs.Accept(pin);
                            break;

                        case DevicePairingKinds.ConfirmPinMatch:
                            // We show the PIN here and accept the match only when the user confirms it.
                            System.Console.WriteLine("Confirm Pin Match.");
                            // The PIN is written to the console, and the caller's callback gives the
                            // PIN that the target device shows; the match is accepted only when the
                            // two are the same.
                            System.Console.WriteLine(eventArgs.Pin);
                            if (getBTLEPinFunc.Invoke(address.ToString("X")) == eventArgs.Pin)
                                eventArgs.Accept();
                            break;

                        default:
                            System.Console.WriteLine($"Unknown pairing kind: {eventArgs.PairingKind}. Pairing cannot continue.");
                            break;
                    }
                });
                // The LE failure message does not include the pairing status, unlike the classic
                // case.
                if (result != null && (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired))
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = true };
                else
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = $"Could not pair the device. Try pairing from settings." };
            }
            else
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Unknown connection type. Cannot pair." };
        }

        private static async Task<DevicePairingResult> PairDevice(DeviceInformation device, DevicePairingKinds acceptedpairingKinds, TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onPairRequestHandler)
        {
            try
            {
                // The handler must be attached before PairAsync starts, or the pairing request
                // events raised during the ceremony would not reach it.
                device.Pairing.Custom.PairingRequested += onPairRequestHandler;
                // Pairing is requested with both encryption and authentication, and only the
                // pairing kinds passed in are offered to the device.
                return await device.Pairing.Custom.PairAsync(acceptedpairingKinds, DevicePairingProtectionLevel.EncryptionAndAuthentication);
            }
            catch (Exception)
            {
                // Any exception from attaching the handler or pairing becomes null. Callers treat
                // null like a failed status, so the classic-device message shows an empty status
                // in that case.
                return null;
            }
        }

        /// <summary>
        /// Unpair a device from bluetooth
        /// </summary>
        /// <param name="addressString">Hex-Address of the device.</param>
        /// <param name="connectionType">1 = Bluetooth, 2 = BluetoothLE</param>
        /// <returns>Whether or not it was successful</returns>
        public static async Task<TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult> UnpairAsync(string addressString, int connectionType)
        {
            // The address must be parsed the same way as when pairing, so the same string finds
            // the same device.
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out ulong address))
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorMessage = "Could not parse address [" + addressString + "]", ErrorCode = 1 };

            DeviceInformation di;
            // The connection type codes match PairDeviceAsync: 1 is classic Bluetooth and 2 is
            // Bluetooth LE. Any other value returns an error before the device is looked up.
            if (connectionType == ConnectionType.BT_CLASSIC)
            {
                using var device = await BluetoothDevice.FromBluetoothAddressAsync(address);
                di = device?.DeviceInformation;
            }
            else if (connectionType == ConnectionType.BT_LE)
            {
                using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                di = device?.DeviceInformation;
            }
            else
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Unsupported connection type. Cannot pair." };

            if (di == null)
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Could not find the device. Cannot unpair." };

            // A device that is not paired counts as successfully unpaired, and no unpair call is
            // made.
            if (di.Pairing.IsPaired)
            {
                uint tries = 0;
                DeviceUnpairingResult result = await di.Pairing.UnpairAsync();
                // The first attempt plus up to 5 retries, each 2 seconds apart, means at most 6
                // unpair calls and about 10 seconds of waiting before the loop gives up.
                while (result.Status != DeviceUnpairingResultStatus.Unpaired && tries < 5)
                {
                    tries++;
                    await Task.Delay(2000);
                    result = await di.Pairing.UnpairAsync();
                }

                // The loop can end on success or on running out of tries, so the last status
                // decides the result and is put in the message.
                if (result.Status != DeviceUnpairingResultStatus.Unpaired)
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = $"Could not unpair:{result.Status}" };
                else
                    return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = true };
            }
            else
                return new TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.PairingResult() { Success = true };
        }

    }
}
