namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection
{
    /// <summary>
    /// Result of pairing or unpairing a device.
    /// </summary>
    public class PairingResult
    {
        /// <summary>
        /// Whether or not the pairing or unpairing was successful.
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
    }
}
