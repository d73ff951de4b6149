namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection
{
    /// <summary>
    /// Connection types (1 = Bluetooth, 2 = BluetoothLE) and the protocols spoken over them.
    /// </summary>
    public static class ConnectionType
    {
        public const int BT_CLASSIC = 1;
        public const int BT_LE = 2;

        public const int PCHMP = 1;
        public const int LEGACY_TORDEFEN = 2;
        public const int SPP = 3;
        public const int PCSPP = 4;
    }
}
