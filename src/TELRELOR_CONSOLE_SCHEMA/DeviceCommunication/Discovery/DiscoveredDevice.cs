namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// A device found by a scan or listed as paired.
    /// </summary>
    public class DiscoveredDevice
    {
        /// <summary>
        /// Numbered like the connection types, so (int)ConnectionType can be passed on to a connect.
        /// </summary>
        public enum ConnectionTypeEnum
        {
            UNKNOWN = 0,
            BT_CLASSIC = 1,
            BTLE = 2
        }

        /// <summary>
        /// The Bluetooth address in hex, or the system device id when the address is not known.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Bonded { get; set; }

        public bool Connected { get; set; }

        public ConnectionTypeEnum ConnectionType { get; set; }

        public int SignalStrength { get; set; }
    }
}
