// Runs every job of the library once, as a caller would, on two simulated dive computers in the
// stand-in radio (stubs/), and prints what the library returns.
using System;
using System.Linq;
using System.Threading.Tasks;
using Assets.Scripts.DeviceCommunication;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using SELNOTOR.DeviceCommunication.Discovery.Windows10;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;

// The classic device is the only one with a serial port, and the LE device is the only one with a
// PIN other than the stub's default.
var classic = new SimulatedDevice { Address = 0x0013A2B4C5D6, Name = "Classic dive computer", IsClassic = true, HasSerialPort = true, SignalStrength = -48 };
var lowEnergy = new SimulatedDevice { Address = 0x00A1B2C3D4E5, Name = "LE dive computer", IsLowEnergy = true, Pin = "482913", SignalStrength = -63 };
// The simulated LE device offers only the services listed in GattServices. This line gives it the
// one service, with one characteristic, named by these constants.
lowEnergy.GattServices[Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP)] = new[] { Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_PCHMP_UP) };
SimulatedRadio.Devices.Add(classic);
SimulatedRadio.Devices.Add(lowEnergy);
// Ids are the address in hex with no padding. For example, 0x0013A2B4C5D6 prints as "13A2B4C5D6"
// and 0x00A1B2C3D4E5 as "A1B2C3D4E5".
var classicId = classic.Address.ToString("X");
var lowEnergyId = lowEnergy.Address.ToString("X");

// errorCode is a long so that both the int codes of the connection results and the uint codes of
// the scan results can be passed in.
static string Outcome(bool success, long errorCode, string errorMessage, string detail) =>
    success ? detail : $"failed, code {errorCode}: {errorMessage}";

var discoverer = new Windows10DeviceDiscoverer();
var scanTypes = await discoverer.GetAvailableScanTypesAsync();
// AvailableScanTypes can be null when the call fails. The fallback keeps string.Join from
// receiving null, and the cast turns each int into its ScanningType name for printing.
Console.WriteLine("Scan types: " + Outcome(scanTypes.Success, scanTypes.ErrorCode, scanTypes.ErrorMessage,
    string.Join(", ", scanTypes.AvailableScanTypes?.Select(type => (ScanningType)type) ?? Enumerable.Empty<ScanningType>())));

// Both handlers are attached before the scan starts, so events raised during the scan reach them.
// TrySetResult keeps a second OnScanFinished from throwing.
var scanFinished = new TaskCompletionSource();
discoverer.OnDeviceDiscovered += (sender, device) => Console.WriteLine($"  found {device.Id} \"{device.Name}\" {device.ConnectionType}, signal {device.SignalStrength}");
discoverer.OnScanFinished += (sender, args) => scanFinished.TrySetResult();
var scan = await discoverer.ScanForDevicesAsync((int)ScanningType.Automatic);
Console.WriteLine("Scan: " + Outcome(scan.Success, scan.ErrorCode, scan.ErrorMessage, $"started {(ScanningType)scan.InitiatedScanType}"));
// The program waits only when the scan started, and the wait has no timeout.
if (scan.Success)
{
    await scanFinished.Task;
    Console.WriteLine("  scan finished");
}

var bonded = await discoverer.GetBondedDevicesAsync();
Console.WriteLine("Bonded devices: " + (bonded.Count == 0 ? "none" : string.Join(", ", bonded.Select(device => device.Id))));

// The PIN callback answers with the LE device's PIN whatever address asks.
var connector = new Windows10DeviceConnector(address => lowEnergy.Pin);
foreach (var (id, type) in new[] { (classicId, ConnectionType.BT_CLASSIC), (lowEnergyId, ConnectionType.BT_LE) })
{
    var protocols = await connector.GetAvailableConnectionProtocols(id, type);
    Console.WriteLine($"Protocols of {id}: " + Outcome(protocols.Success, protocols.ErrorCode, protocols.ErrorMessage,
        string.Join(", ", protocols.ConnectionProtocols ?? new System.Collections.Generic.List<int>())));
}

// The LE message is the 40 bytes 0 to 39, twice the simulated device's default MaxPduSize of 20.
foreach (var (id, type, message) in new[]
{
    (classicId, ConnectionType.BT_CLASSIC, new byte[] { 0x01, 0x02, 0x03, 0xC0 }),
    (lowEnergyId, ConnectionType.BT_LE, Enumerable.Range(0, 40).Select(value => (byte)value).ToArray())
})
{
    var connection = await connector.ConnectToDeviceAsync(id, type);
    Console.WriteLine($"Connect {id}: " + Outcome(connection.Success, connection.ErrorCode, connection.ErrorMessage,
        $"connected, type {connection.DeviceConnection?.ConnectionType}, protocol {connection.DeviceConnection?.ConnectionProtocol}"));
    // On failure DeviceConnection may be null, so the send, read and disconnect steps are skipped.
    if (!connection.Success)
        continue;
    var link = connection.DeviceConnection;
    // This handler is attached before Disconnect so that the disconnect event it reports can be
    // printed.
    link.OnDeviceDisconnected += (sender, address) => Console.WriteLine($"  {address} disconnected");
    var sent = await link.SendAsync(message);
    Console.WriteLine($"  sent {message.Length} bytes: " + Outcome(sent.Success, sent.ErrorCode, sent.ErrorMessage, "ok"));
    var frame = await link.readFrameAsync(2000);
    // Both simulated devices echo what is written to them, so "the same" shows the bytes made the
    // full round trip.
    Console.WriteLine("  read frame: " + Outcome(frame.Success, frame.ErrorCode, frame.ErrorMessage,
        $"{frame.Data?.Length} bytes, {(frame.Data != null && frame.Data.SequenceEqual(message) ? "the same" : "not the same")} as sent"));
    var disconnect = await link.Disconnect();
    Console.WriteLine("  disconnect: " + Outcome(disconnect.Success, disconnect.ErrorCode, disconnect.ErrorMessage, "ok"));
}

// This callback prints each PIN request before answering it.
var paired = await Windows10DevicePairing.PairDeviceAsync(lowEnergyId, ConnectionType.BT_LE, address =>
{
    Console.WriteLine($"  PIN asked for {address}");
    return lowEnergy.Pin;
});
Console.WriteLine($"Pair {lowEnergyId}: " + Outcome(paired.Success, paired.ErrorCode, paired.ErrorMessage, "paired"));

// Both devices are unpaired, including the classic one, which was never paired here.
foreach (var (id, type) in new[] { (classicId, ConnectionType.BT_CLASSIC), (lowEnergyId, ConnectionType.BT_LE) })
{
    var unpaired = await Windows10DevicePairing.UnpairAsync(id, type);
    Console.WriteLine($"Unpair {id}: " + Outcome(unpaired.Success, unpaired.ErrorCode, unpaired.ErrorMessage, "unpaired"));
}
