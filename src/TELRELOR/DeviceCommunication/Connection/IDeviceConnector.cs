/*
 * Declares async calls to connect to a device and to query the connection protocols it offers,
 * each taking an address string and an integer connection type.
 */
using System;
using System.Threading.Tasks;
using TELRELOR.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.Connection {
    public interface IDeviceConnector {
        Task<ConnectToDiveComputerResult> ConnectToDeviceAsync(string address, int connectionType);

        Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(String addressString, int connectionType);
    }
}
