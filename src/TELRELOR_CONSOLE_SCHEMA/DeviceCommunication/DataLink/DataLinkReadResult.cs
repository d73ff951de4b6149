namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink
{
    /// <summary>
    /// Result of reading from a data link.
    /// </summary>
    public class DataLinkReadResult<T>
    {
        /// <summary>
        /// Whether or not the read was successful.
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
        /// In case success is true this is what was read.
        /// </summary>
        public T Data { get; set; }
    }
}
