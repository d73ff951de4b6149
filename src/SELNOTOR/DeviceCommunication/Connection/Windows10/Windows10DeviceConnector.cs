/*
 * Connects to a Bluetooth device named by a hexadecimal address string, or reports which
 * connection protocols it offers. Classic requests open a socket to the RFCOMM serial-port
 * service, pairing first when no service is listed and retrying failed socket connects. LE
 * requests first divert to the classic path when the address resolves to a classic device with one
 * specific class-of-device value. Otherwise they prefer the PCHMP GATT service over the legacy
 * one, enable indications on one characteristic and wrap it in a Win10BTLEDatalink. The only state
 * is the PIN callback given to the constructor, and checked failures come back as result objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Newtonsoft.Json;
using Assets.Scripts.DeviceCommunication;
using TELRELOR.DeviceCommunication.Connection;
using TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10;
using TELRELOR.DeviceCommunication.DataLink.BluetoothLE.Windows10;
using TELRELOR.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.ServiceDiscovery;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;

namespace SELNOTOR.DeviceCommunication.Connection.Windows10
{
    /// <summary>
    /// Implements IDeviceConnector. An instance holds nothing but the PIN callback, so every
    /// connect or query call starts from a fresh lookup of the device by address.
    /// </summary>
    public class Windows10DeviceConnector : IDeviceConnector
    {
        /// <summary>
        /// Compared for exact equality with ClassOfDevice.RawValue in ConnectBTLEAsync. A classic
        /// device reporting exactly this raw value is connected over RFCOMM even when BT_LE was
        /// requested, and any other value leaves the request on the LE path.
        /// </summary>
        public const int BT_CLASSIC_CLASS_OF_DEVICE = 526084;
        
        /// <summary>
        /// Supplied once at construction and forwarded unchanged through ConnectBTLEAsync to
        /// ConnectToPCHMPService. The classic path does not take it and pairs with its own fixed
        /// PIN callback instead.
        /// </summary>
        private Func<string, string> _getBTLEPinFunc;


        /// <summary>
        /// No null check is made here, so a null callback is simply stored and forwarded.
        /// </summary>
        public Windows10DeviceConnector(Func<string,string> getBTLEPinFunc)
        {
            _getBTLEPinFunc = getBTLEPinFunc;
        }
        
        /// <summary>
        /// Only BT_CLASSIC and BT_LE are handled. Any other value returns UNKNOWN_CONNECTION_TYPE
        /// with the value in the message, without touching Bluetooth. Address parsing happens
        /// inside the chosen path, and both paths accept the same hex format.
        /// </summary>
        public async Task<ConnectToDiveComputerResult> ConnectToDeviceAsync(string address, int connectionType)
        {
            switch (connectionType)
            {
                case ConnectionType.BT_CLASSIC:
                    return await ConnectBTClassicAsync(address);
                case ConnectionType.BT_LE:
                    return await ConnectBTLEAsync(address, _getBTLEPinFunc);
            }

            return new ConnectToDiveComputerResult
            {
                Success = false,
                ErrorCode = ConnectToDiveComputerResult.UNKNOWN_CONNECTION_TYPE,
                ErrorMessage = $"Cannot connect to dive computer: unknown connection type [{connectionType}]"
            };
        }

        /// <summary>
        /// Passes 4 retries, which allows up to five socket connect attempts in total. The LE path
        /// also calls this when it diverts a matching classic device.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectBTClassicAsync(string address)
        {
            return await ConnectBTClassicWithRetriesAsync(address, 4);
        }


        /// <summary>
        /// Parses the address as plain hex digits, so "001122AABBCC" becomes 0x001122AABBCC, while
        /// a colon-separated form or a "0x" prefix fails NumberStyles.HexNumber and returns
        /// COULD_NOT_PARSE_ADDRESS. Only a failed socket connect is retried; a parse failure, no
        /// device, failed pairing or a missing service return at once. Each retry recurses with
        /// retries minus one after a 500 ms pause. With 4, the attempts run at retries 4, 3, 2, 1,
        /// 0 with four pauses, about two seconds of waiting, before the final error.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectBTClassicWithRetriesAsync(string addressString, int retries)
        {
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var address))
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Could not parse address [{addressString}]",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_PARSE_ADDRESS
                };
            }

            // Resolves the parsed address to a classic device object. Null means no device could
            // be obtained and is reported as COULD_NOT_CONNECT.
            var device = await BluetoothDevice.FromBluetoothAddressAsync(address);

            if (device == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to device",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_CONNECT
                };
            }
            
            // Only whether a SerialPort service came back is looked at, so a query error and an
            // empty list both lead to the same pairing step.
            var serviceResult = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);
            
            var service = serviceResult.Services.FirstOrDefault();
            
            // With no serial-port service listed, the device is paired through
            // Windows10DevicePairing with a callback that returns "0000" for any id it is given. A
            // failed pairing passes its own ErrorCode and ErrorMessage straight through.
            if (service == null)
            {
                var pairingResult = await Windows10DevicePairing.PairDeviceAsync(addressString,ConnectionType.BT_CLASSIC, (btId) => "0000");
                if (!pairingResult.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorCode = pairingResult.ErrorCode,
                        ErrorMessage = pairingResult.ErrorMessage
                    };
                }
                
                // The same device object is queried again after pairing, so a service that becomes
                // visible once paired is picked up without a new address lookup.
                serviceResult = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);
                service = serviceResult.Services.FirstOrDefault();

            }
                
            // Still no service after pairing, so the attempt ends here without a retry.
            if (service == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Could not connect to RFcomm Service ",
                    ErrorCode = 1
                };
            }
                
            // A new socket is created for every attempt, since a failed one is disposed before the
            // retry.
            var socket = new StreamSocket();

            try
            {
                // Connects to the host and service name the RFCOMM service advertises; PlainSocket
                // means no extra socket-level protection is negotiated.
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName, SocketProtectionLevel.PlainSocket);
            }
            catch (Exception e)
            {
                // Both objects are disposed before retrying because the recursive call looks the
                // device up again and builds its own socket, so nothing from the failed attempt is
                // reused.
                socket.Dispose();
                device.Dispose();
                if (retries > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500));
                    // The recursion carries only the address string and the reduced count, so
                    // parse, lookup, service query and, if needed, pairing all run again on every
                    // retry.
                    return  await ConnectBTClassicWithRetriesAsync(addressString, retries - 1);
                }
                
                // Once retries reach zero, the caught exception is serialized to JSON into the
                // message.
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Connect to socket failed: {JsonConvert.SerializeObject(e)}",
                    ErrorCode = 1
                };
            }
            
            
            
            // On success the device and socket are not disposed here; both are handed to
            // Win10BTClassicDatalink.
            return new ConnectToDiveComputerResult
            {
                Success = true,
                DeviceConnection = new Win10BTClassicDatalink(device, socket)
            };
        }

        /// <summary>
        /// The address is parsed before the type is looked at, so a bad address fails with code 1
        /// whatever the type. BT_CLASSIC goes to the RFCOMM query, and every other value, including
        /// BT_LE, goes to the GATT query.
        /// </summary>
        public async Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString, int connectionType)
        {

            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var address))
            {

                return new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = $"Could not parse address [{addressString}]",
                    ErrorCode = 1
                };
            }


            if (connectionType == ConnectionType.BT_CLASSIC)
            {
                return await QueryBTClassicProtocol(address);
            }

            return await QueryBTLEProtocol(address);
        }

        /// <summary>
        /// Reports which LE protocols the device offers. If the device has both services, the list
        /// contains PCHMP first and LEGACY_TORDEFEN second. A successful query with neither service
        /// returns Success with an empty list.
        /// </summary>
        private static async Task<QueryConnectionProtocolResult> QueryBTLEProtocol(ulong address)
        {
            QueryConnectionProtocolResult result;
            
            // The using declaration disposes the LE device when the method returns on any branch,
            // so a query leaves no device object open.
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);


            if (device == null)
            {
                result = new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = $"Could not connect to device",
                    ErrorCode = 3
                };
                return result;
            }

            // Uncached makes the system read the services from the device instead of a stored
            // copy, so a service list changed since an earlier connection is seen.
            var serviceResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            // Each status maps to the same ErrorCode that ConnectBTLEAsync uses for it, so query
            // and connect failures can be handled alike.
            switch (serviceResult.Status)
            {
                case GattCommunicationStatus.Unreachable:
                    result = new QueryConnectionProtocolResult
                    {
                        Success = false,
                        ErrorCode = 2,
                        ErrorMessage = "Device is Unreachable. Try turning bluetooth off and on on the DC."
                    };
                    break;
                case GattCommunicationStatus.AccessDenied:
                    result = new QueryConnectionProtocolResult
                    {
                        Success = false,
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_ACCESS_DENIED,
                        ErrorMessage = $"Access to the bluetooth device is denied."
                    };
                    break;
                case GattCommunicationStatus.ProtocolError:
                    result = new QueryConnectionProtocolResult
                    {
                        Success = false,
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_PROTOCOL_ERROR,
                        ErrorMessage = "Protocol error getting services."
                    };
                    break;
                case GattCommunicationStatus.Success:
                    result = new QueryConnectionProtocolResult
                    {
                        Success = true,
                        ConnectionProtocols = new System.Collections.Generic.List<int>()
                    };

                    var services = serviceResult.Services;

                    // Guid.Parse runs on each comparison. A device with only the PCHMP service
                    // yields [PCHMP], and one with only the legacy service yields
                    // [LEGACY_TORDEFEN].
                    if (services.Any(service => service.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP)))
                    {
                        result.ConnectionProtocols.Add(ConnectionType.PCHMP);
                    }

                    if (services.Any(service => service.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_LEGACY)))
                    {
                        result.ConnectionProtocols.Add(ConnectionType.LEGACY_TORDEFEN);
                    }

                    // Services are disposed once checked, since only the protocol ints are kept in
                    // the result.
                    foreach (var service in services)
                        service.Dispose();
                    break;
                default:
                    result = new QueryConnectionProtocolResult
                    {
                        Success = false,
                        ErrorMessage = $"Unknown serviceResult.Status: {serviceResult.Status}",
                        ErrorCode = 8
                    };
                    break;
                
            }

            return result;
            
        }

        /// <summary>
        /// Reports at most one protocol: SPP when the device lists no serial-port service, PCSPP
        /// when the first listed service has the SerialPort id, and otherwise an empty list. A
        /// missing device and a failed service query both use ErrorCode 3.
        /// </summary>
        private static async Task<QueryConnectionProtocolResult> QueryBTClassicProtocol(ulong address)
        {
            QueryConnectionProtocolResult result;
            
            var device = await BluetoothDevice.FromBluetoothAddressAsync(address);

            if (device == null)
            {
                result = new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = $"Could not connect to device",
                    ErrorCode = 3
                };
                return result;
            }
            
            var serviceResult = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);

            // Here a failed service query is an error, whereas ConnectBTClassicWithRetriesAsync
            // only looks for a returned service.
            if (serviceResult.Error != BluetoothError.Success)
            {
                result = new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = $"Error Retrieving service: {serviceResult.Error}",
                    ErrorCode = 3
                };
                return result;
            }

            var service = serviceResult.Services.FirstOrDefault();

            // A device with no listed serial-port service still counts as a success. It reports
            // SPP instead of PCSPP, and this is the only case that yields SPP.
            if (service == null)
            {
                result = new QueryConnectionProtocolResult
                {
                    Success = true,
                    ConnectionProtocols = new System.Collections.Generic.List<int>{ConnectionType.SPP}
                };
                return result;
            }

            if (service.ServiceId.Uuid == RfcommServiceId.SerialPort.Uuid)
            {
                result = new QueryConnectionProtocolResult
                {
                    Success = true,
                    ConnectionProtocols = new System.Collections.Generic.List<int>{ConnectionType.PCSPP}
                };
                return result;
            }
            
            result = new QueryConnectionProtocolResult
            {
                Success = true,
                ConnectionProtocols = new System.Collections.Generic.List<int>()
            };
            
            return result;
            
        }

        /// <summary>
        /// Parses the address, tries the classic diversion, then looks the device up over LE and
        /// reads its GATT services uncached. When both known services are present, PCHMP wins
        /// because it is checked first; the legacy service is used only when PCHMP is absent.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectBTLEAsync(string addressString,
            Func<string, string> getPinFunc)
        {
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var address))
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Could not parse address [{addressString}]",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_PARSE_ADDRESS
                };
            }
            

            // Any exception while probing for a classic device is swallowed, so an address that
            // cannot be looked up as classic still gets the LE attempt.
            try
            { 
                var BTClassicDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);

                if (BTClassicDevice != null)
                {
                    // A null device or any other class-of-device value falls through to the LE
                    // lookup. On a match, the original address string is passed, so the classic
                    // path parses it again and uses its own retries and pairing.
                    if (BTClassicDevice.ClassOfDevice.RawValue == BT_CLASSIC_CLASS_OF_DEVICE)
                    {
                        return await ConnectBTClassicAsync(addressString);
                    }
                }
            }
            catch (Exception)
            {
                
            }

            // The LE lookup uses the same parsed address. Null is reported as COULD_NOT_CONNECT
            // with an LE-specific message.
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

            if (device == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to bluetooth le device",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_CONNECT
                };
            }

            // Uncached forces a fresh read from the device, as in QueryBTLEProtocol.
            var serviceResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            // The failure codes match QueryBTLEProtocol for each status: 2 for Unreachable,
            // DEVICE_ACCESS_DENIED, DEVICE_PROTOCOL_ERROR, and 8 for any other status.
            switch (serviceResult.Status)
            {
                case GattCommunicationStatus.Unreachable:
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorCode = 2,
                        ErrorMessage = "Device is Unreachable. Try turning bluetooth off and on on the DC."
                    };
                case GattCommunicationStatus.AccessDenied:
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_ACCESS_DENIED,
                        ErrorMessage = "Access to the bluetooth device is denied."
                    };
                case GattCommunicationStatus.ProtocolError:
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_PROTOCOL_ERROR,
                        ErrorMessage = "Protocol error getting services."
                    };
                case GattCommunicationStatus.Success:
                    var services = serviceResult.Services;
                    // Checked before the legacy service, so a device offering both connects with
                    // PCHMP. The full service list is passed on, and the callee selects the
                    // service from it again.
                    if (services.Any(service => service.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP)))
                    {
                        return await ConnectToPCHMPService(device, services, getPinFunc);
                    }

                    if (services.Any(service => service.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_LEGACY)))
                    {
                        return await ConnectToLegacyService(device, services);
                    }

                    // Both known service UUIDs are missing, so the device is rejected with
                    // DEVICE_IS_NOT_A_TORDEFEN.
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_IS_NOT_A_TORDEFEN
                    };
                default:
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = $"Unknown serviceResult.Status: {serviceResult.Status}",
                        ErrorCode = 8
                    };
            }
        }

        /// <summary>
        /// Finds the legacy service, fetches its characteristic uncached, enables indications on it
        /// and hands the device and characteristic to Win10BTLEDatalink. Each step returns its own
        /// ErrorCode on failure, and a connection object is produced only when every step succeeds.
        /// Unlike the PCHMP path, the GATT session's MaintainConnection is not set.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectToLegacyService(BluetoothLEDevice bluetoothLeDevice,
            IReadOnlyList<GattDeviceService> services)
        {
            var service = services.FirstOrDefault(deviceService =>
                deviceService.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_LEGACY));

            if (service == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_IS_NOT_A_TORDEFEN
                };
            }

            // Parsed once and used both to request the characteristic and to pick it from the
            // returned list.
            var up_guid = Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_LEGACY);
            GattCharacteristic upCharacteristic;
            try
            {
                var upCharacteristicResult = await service.GetCharacteristicsForUuidAsync(up_guid, BluetoothCacheMode.Uncached);

                // Debug.WriteLine calls are compiled only into debug builds, so they do not change
                // release behavior.
                Debug.WriteLine($"CharRes status: {upCharacteristicResult.Status}");

                // A non-Success result is serialized to JSON into the message and reported as
                // DEVICE_CHARACTERISTIC, like the other characteristic failures.
                if (upCharacteristicResult.Status != GattCommunicationStatus.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Could not get characteristic: " + JsonConvert.SerializeObject(upCharacteristicResult),
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                    };
                }

                var upCharacteristics = upCharacteristicResult.Characteristics;
                Debug.WriteLine($"got {upCharacteristics.Count} chars");
                // FirstOrDefault leaves null when no returned characteristic has the requested
                // UUID, which is reported below.
                upCharacteristic =
                    upCharacteristics.FirstOrDefault(characteristic => characteristic.Uuid == up_guid);
            }
            catch (Exception e)
            {
                // The address is interpolated as a ulong, so it prints in decimal. A device at hex
                // 1A appears as 26, not in the hex form the caller passed in.
                return new ConnectToDiveComputerResult
                {
                    Success = false,

                    ErrorMessage = $"Exception getting characteristic: {e}\n {bluetoothLeDevice.BluetoothAddress}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }

            if (upCharacteristic == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Tordefen Characteristic not found. :(",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }

            try
            {
                // Writes Indicate to the characteristic's client configuration descriptor so the
                // device sends its data as indications. A non-Success status returns
                // DEVICE_NOTIFY_FAILED, while an exception returns DEVICE_CHARACTERISTIC.
                var indicateResult =
                    await
                        upCharacteristic
                            .WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue
                                .Indicate);
                if (indicateResult != GattCommunicationStatus.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Notify Descriptor failed",
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_NOTIFY_FAILED
                    };
                }
            }
            catch (Exception e)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Exception writing notification: {e}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }


            // Indicate is written a second time with the result variant, whose Status is checked
            // and reported as DEVICE_CHAR_NOTIFY_FAILED. This call sits outside any try, so an
            // exception from it reaches the caller instead of becoming a result.
            var resultIndicate = await upCharacteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

            if (resultIndicate.Status != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Could not set notification: {resultIndicate.Status}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHAR_NOTIFY_FAILED
                };
            }

            // A single characteristic is handed to the datalink, tagged with the LEGACY_TORDEFEN
            // protocol.
            var result = new Win10BTLEDatalink(bluetoothLeDevice, upCharacteristic, ConnectionType.LEGACY_TORDEFEN);

            // The device and characteristic are handed to the datalink and are not disposed here.
            return new ConnectToDiveComputerResult
            {
                Success = true,
                DeviceConnection = result
            };
        }

        /// <summary>
        /// Follows the same steps as ConnectToLegacyService with the PCHMP service and
        /// characteristic UUIDs and messages, but first sets MaintainConnection on the service's
        /// GATT session. The PIN callback from the constructor arrives here as getPinFunc.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectToPCHMPService(BluetoothLEDevice bluetoothLeDevice,
            IReadOnlyList<GattDeviceService> services, Func<string, string> getPinFunc)
        {
            var service = services.FirstOrDefault(deviceService =>
                deviceService.Uuid == Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP));

            if (service == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_IS_NOT_A_TORDEFEN
                };
            }

            // MaintainConnection asks Windows to keep the LE link up while the session object is
            // alive. It is set before the characteristic is fetched.
            service.Session.MaintainConnection = true;

            // Reads the property back for the debug log only.
            Debug.WriteLine($"session maintain connection: {service.Session.MaintainConnection}");
            var up_guid = Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_PCHMP_UP);
            GattCharacteristic upCharacteristic;
            
            try
            {
                // Same uncached characteristic query as the legacy path, scoped to the PCHMP
                // service.
                var upCharacteristicResult = await service.GetCharacteristicsForUuidAsync(up_guid, BluetoothCacheMode.Uncached);

                Debug.WriteLine($"CharRes status: {upCharacteristicResult.Status}");

                if (upCharacteristicResult.Status != GattCommunicationStatus.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Could not get characteristic: " + JsonConvert.SerializeObject(upCharacteristicResult),
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                    };
                }

                var upCharacteristics = upCharacteristicResult.Characteristics;
                Debug.WriteLine($"got {upCharacteristics.Count} chars");
                upCharacteristic =
                    upCharacteristics.FirstOrDefault(characteristic => characteristic.Uuid == up_guid);
            }
            catch (Exception e)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,

                    ErrorMessage = $"Exception getting characteristic: {e}\n {bluetoothLeDevice.BluetoothAddress}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }

            // A missing PCHMP characteristic is reported as DEVICE_CHARACTERISTIC, the same code
            // as a failed query.
            if (upCharacteristic == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "PCHMP UP Characteristic not found. :(",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }

            try
            {
                var indicateResult =
                    await
                        upCharacteristic
                            .WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue
                                .Indicate);
                if (indicateResult != GattCommunicationStatus.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Notify Descriptor failed",
                        ErrorCode = ServiceDiscovererErrorCodes.DEVICE_NOTIFY_FAILED
                    };
                }
            }
            catch (Exception e)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Exception writing notification: {e}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHARACTERISTIC
                };
            }


            // As in the legacy path, the second Indicate write is checked by its Status, and its
            // exceptions are not caught here.
            var resultIndicate = await upCharacteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

            if (resultIndicate.Status != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = $"Could not set notification: {resultIndicate.Status}",
                    ErrorCode = ServiceDiscovererErrorCodes.DEVICE_CHAR_NOTIFY_FAILED
                };
            }

            // Same datalink constructor as the legacy path; only the protocol tag differs, and it
            // is PCHMP here.
            var result = new Win10BTLEDatalink(bluetoothLeDevice, upCharacteristic, ConnectionType.PCHMP);

            return new ConnectToDiveComputerResult
            {
                Success = true,
                DeviceConnection = result
            };
        }
    }
}
