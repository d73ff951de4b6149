namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Error codes of the scan results.
    /// </summary>
    public enum ScanResultErrorCode
    {
        UnknownError = 1,
        NoBluetoothAdapter = 2,
        ScanningModeNotSupported = 3
    }
}
