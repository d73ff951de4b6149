using System.Linq;
using TELRELOR.DeviceCommunication.DataLink;

namespace TELRELOR.DeviceCommunication.Discovery
{
    /// <summary>
    /// Result of trying to connect to a DiveComputerDevice.
    /// </summary>
    public class ConnectToDiveComputerResult
    {
        /// <summary>
        /// In case this needs to be extended, it is not likely that it will work to use any address other than that from the discovered device itself.
        /// </summary>
        public const int COULD_NOT_PARSE_ADDRESS = 1;
        /// <summary>
        /// In case a new connection type is introduced.
        /// </summary>
        public const int UNKNOWN_CONNECTION_TYPE = 2;
        /// <summary>
        /// Generic error code when we could not connect to the device.
        /// </summary>
        public const int COULD_NOT_CONNECT = 3;

        /// <summary>
        /// Whether or not the connection attempt was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// In case success is false this will provide information about what went wrong.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// In case success is false this will provide more detailed information about what went wrong.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// In case success is true this will be the connection to a dive computer which can be used to receive data from the device.
        /// </summary>
        public IDiveComputerDataLink DeviceConnection { get; set; }

    }
}
