namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Result of stopping a scan.
    /// </summary>
    public class StopScanForDevicesResult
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
    }
}
