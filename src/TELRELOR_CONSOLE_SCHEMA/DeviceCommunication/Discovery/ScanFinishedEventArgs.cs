using System;

namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Raised with OnScanFinished when a scan has ended.
    /// </summary>
    public class ScanFinishedEventArgs : EventArgs
    {
    }
}
