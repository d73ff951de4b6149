namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Scan types; Automatic starts the widest type the adapter supports.
    /// </summary>
    public enum ScanningType
    {
        Unknown = 0,
        Classic = 1,
        LowEnergy = 2,
        Dual = 3,
        Automatic = 4
    }
}
