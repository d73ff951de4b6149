using System.Collections.Generic;

namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Result of asking which scan types the adapter offers.
    /// </summary>
    public class RequestAvailableScanTypesResult
    {
        /// <summary>
        /// Whether or not the call was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// In case success is false this is a ScanResultErrorCode value.
        /// </summary>
        public uint ErrorCode { get; set; }

        /// <summary>
        /// In case success is false this will provide more detailed information about what went wrong.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// In case success is true these are the ScanningType values the adapter offers.
        /// </summary>
        public List<int> AvailableScanTypes { get; set; }
    }
}
