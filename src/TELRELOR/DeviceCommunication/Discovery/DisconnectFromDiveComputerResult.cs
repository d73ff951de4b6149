namespace TELRELOR.DeviceCommunication.Discovery
{
    /// <summary>
    /// Result of disconnecting from a dive computer.
    /// </summary>
    public class DisconnectFromDiveComputerResult
    {
        /// <summary>
        /// Whether or not the disconnect was successful.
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
