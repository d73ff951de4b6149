using System;
using System.Collections.Generic;


namespace SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking
{
    /// <summary>
    /// Build a chunked message that was sent from an embedded device
    /// </summary>
    public class BluetoothLEChunkedReceiveBuffer
    {
        /// <summary>
        /// Each received chunk starts with two header bytes, as BluetoothLeChunker writes them:
        /// data[0] holds the total count and data[1] the chunk index.
        /// </summary>
        public const int HEADER_FRAMES_LENGTH = 2; //2 bytes of header data in header

        private List<byte> _bt_receiveDataBuffer = new List<byte>();
        public bool Complete { get; private set; }
        /// <summary>
        /// Returns an empty array until Complete is set, so callers never see a partial message.
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (Complete)
                    return _bt_receiveDataBuffer.ToArray();
                else
                    return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Add the chunk to the master array that gets returned to the application
        /// </summary>
        /// <param name="data"></param>
        public void OnData(byte[] data)
        {
            // A chunk shorter than two bytes throws here or at the allocation below.
            byte totalChunks = data[0];
            byte currentChunk = data[1];
            // Data starts at 2 bytes to skip the chunked protocol header info
            byte[] splitData = new byte[data.Length - HEADER_FRAMES_LENGTH];
            Array.Copy(data, HEADER_FRAMES_LENGTH, splitData, 0, data.Length - HEADER_FRAMES_LENGTH);

            // If the total count is 0, create new list and add the bytes to that list
            if (totalChunks == 0)
            {
                // A total count of 0 drops anything buffered before and starts a new message.
                _bt_receiveDataBuffer = new List<byte>();
                foreach (byte b in splitData)
                {
                    _bt_receiveDataBuffer.Add(b);
                }
                Complete = true;
            }
            else //not initial chunk, just add chunked data to the master list
            {
                // Later chunks are appended in arrival order. Index order and duplicates are not
                // checked.
                if (_bt_receiveDataBuffer != null)
                {
                    foreach (byte b in splitData)
                    {
                        _bt_receiveDataBuffer.Add(b);
                    }
                }
            }

            // Last chunk
            if (totalChunks == (currentChunk + 1))
                Complete = true;
        }
    }
}
