/*
 * Defines the data link contract: send raw bytes, wait up to a timeout for the next received
 * frame, disconnect, and learn of frame arrivals and drops through events.
 */
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using TELRELOR.DeviceCommunication.Discovery;
using System;
using System.Threading.Tasks;

namespace TELRELOR.DeviceCommunication.DataLink {
    public interface IDiveComputerDataLink
    {
        event EventHandler<string> OnDeviceDisconnected;
        event EventHandler OnFrameReady;

        Task<DataLinkSendResult> SendAsync(byte[] bytes);

        Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs);

        Task<DisconnectFromDiveComputerResult> Disconnect();

        
        int ConnectionType { get; }
        int ConnectionProtocol { get; }
        int FramesReady { get; }
    }
}
