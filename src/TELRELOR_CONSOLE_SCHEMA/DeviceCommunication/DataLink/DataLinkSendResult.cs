namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink
{
    /// <summary>
    /// Result of sending bytes over a data link.
    /// </summary>
    public class DataLinkSendResult
    {
        /// <summary>
        /// Whether or not the bytes were sent.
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
