using System;
using System.Collections.Generic;

namespace SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking
{
    /// <summary>
    /// Utility to chunk messages that exceed the maximum allowable value for message length
    /// </summary>
    public static class BluetoothLeChunker
    {
        public const int HEADER_FRAMES_LENGTH = 2; //2 bytes of header data in header
        /// <summary>
        /// With the default 20-byte MTU, each chunk carries up to 18 payload bytes after its 2
        /// header bytes.
        /// </summary>
        public const int DEFAULT_MTU_BYTES = 20;


        /// <summary>
        /// Chunks data according to the MTU size when chunking message for transmission to connected device
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mtuBytes"></param>
        /// <returns></returns>
        public static List<byte[]> ChunkData(byte[] data, int mtuBytes = DEFAULT_MTU_BYTES)
        {
            int totalChunkedFrames = 1;
            int currentChunkedFrame = 0;
            List<byte[]> chunkedData = new List<byte[]>();

            // If data length is greater than MTU size (with 2 bytes ignored that are used for packet ordering)
            // then we need to chunk the data provided.
            if (data.Length > (mtuBytes - HEADER_FRAMES_LENGTH))
            {
                // Example: 40 bytes at MTU 20 gives ceil(40/18) = 3 chunks, with 18, 18 and 4
                // payload bytes.
                totalChunkedFrames = (int)Math.Ceiling((float)data.Length / (mtuBytes - HEADER_FRAMES_LENGTH));
            }

            // Chunk the data into the total number of chunks required
            for (int i = 0; i < totalChunkedFrames; i++)
            {
                //data frame length for bytes 0 - 18 (indexed for MTU or packet length size) and two header bytes for order information
                int bufferLength = mtuBytes - HEADER_FRAMES_LENGTH;
                int dataStart = (i * bufferLength);
                // The last chunk is sized to the bytes that remain, so it can be shorter than the
                // MTU. Empty data yields one chunk that holds only the header.
                byte[] buffer = new byte[Math.Min(bufferLength, data.Length - dataStart) + HEADER_FRAMES_LENGTH];

                // skip the first two bytes of the buffer so that those bytes can be used for chunking
                Array.Copy(data, dataStart, buffer, HEADER_FRAMES_LENGTH, Math.Min(bufferLength, data.Length - dataStart));

                // Each new chunk will have a header included
                buffer[0] = (byte)totalChunkedFrames;
                // The header holds the total count first, then the zero-based index. Both are cast
                // to byte, so counts above 255 wrap.
                buffer[1] = (byte)currentChunkedFrame;
                currentChunkedFrame++;
                chunkedData.Add(buffer);
            }
            
            return chunkedData;
        }
    }
}
