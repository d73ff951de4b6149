namespace TELRELOR.DeviceCommunication.ServiceDiscovery
{
    /// <summary>
    /// Error codes of the LE connect path; codes 1-3 are the ConnectToDiveComputerResult constants
    /// where one fits, and the connector and the data links write the rest of 1-3 and 8-13 as literals.
    /// </summary>
    public static class ServiceDiscovererErrorCodes
    {
        public const int DEVICE_ACCESS_DENIED = 4;
        public const int DEVICE_PROTOCOL_ERROR = 5;
        public const int DEVICE_IS_NOT_A_TORDEFEN = 6;
        public const int DEVICE_CHARACTERISTIC = 7;
        public const int DEVICE_NOTIFY_FAILED = 14;
        public const int DEVICE_CHAR_NOTIFY_FAILED = 15;
    }
}
