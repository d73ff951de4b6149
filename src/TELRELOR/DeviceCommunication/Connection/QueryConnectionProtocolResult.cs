using System.Collections.Generic;

namespace TELRELOR.DeviceCommunication.Connection
{
    /// <summary>
    /// Result of asking which connection protocols a device offers.
    /// </summary>
    public class QueryConnectionProtocolResult
    {
        /// <summary>
        /// Whether or not the query was successful.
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
        /// In case success is true these are the protocols the device offers, as TELRELOR_CONSOLE_SCHEMA ConnectionType protocol values.
        /// </summary>
        public List<int> ConnectionProtocols { get; set; }
    }
}
