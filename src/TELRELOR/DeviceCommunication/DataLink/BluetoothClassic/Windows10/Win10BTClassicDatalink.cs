/*
 * Carries frames over a Bluetooth classic stream socket on Windows. The constructor wraps the
 * socket's streams in a reader and a writer and starts a background loop. While the device stays
 * connected, that loop reads bytes, cuts them into frames at each SLIP end byte, and appends each
 * finished frame to a shared list under a lock, raising OnFrameReady. readFrameAsync polls that
 * list from the caller's side and hands out frames in arrival order by advancing a read index.
 * Sends go straight to the writer, and a connection-status handler raises OnDeviceDisconnected
 * with the device address when the link drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using DisconnectFromDiveComputerResult = TELRELOR.DeviceCommunication.Discovery.DisconnectFromDiveComputerResult;

namespace TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10 {
    public class Win10BTClassicDatalink : IDiveComputerDataLink {

        /// <summary>
        /// Error code placed in the send result whenever writing or storing the bytes throws.
        /// </summary>
        private const int SLIP_ERROR = 1;
        public const int TASK_DELAY_MS = 100;

        /// <summary>
        /// SLIP frame delimiter; the read loop keeps it as the last byte of the frame it ends.
        /// </summary>
        public const byte SLIP_END = 0xc0;

        //Device Vars
        private StreamSocket _socket = null;
        private BluetoothDevice _btDevice = null;
        private DataReader _reader = null;
        private DataWriter _writer = null;
        
        //Common vars
        private readonly object _btFrameBufferLock = new object();
        /// <summary>
        /// Completed frames in arrival order; entries are only appended, so reads advance
        /// _consumeIndex instead of removing them.
        /// </summary>
        private List<byte[]> _btFrameBuffer = new List<byte[]>();
        /// <summary>
        /// Index of the next unread frame; it stays at or below the list's Count because
        /// readFrameAsync only advances it when a frame exists there.
        /// </summary>
        private int _consumeIndex = 0;
        /// <summary>
        /// Bytes received since the last delimiter; only the read loop touches it, so it can carry
        /// a partial frame from one read to the next.
        /// </summary>
        private List<byte> _btFrameBufferChunk = new List<byte>();
        
        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnFrameReady;

        public Win10BTClassicDatalink(BluetoothDevice btDevice, StreamSocket socket) {
            _btDevice = btDevice;
            _socket = socket;

            _reader = new DataReader(_socket.InputStream);
            _writer = new DataWriter(_socket.OutputStream);

            // Partial lets LoadAsync finish as soon as some bytes arrive rather than waiting for
            // the full 256 requested, so short frames are not held back.
            _reader.InputStreamOptions = InputStreamOptions.Partial;

            // The loop starts at once and runs only while the device is Connected; if the device
            // is not connected at construction, the loop exits on its first check.
            Task.Run(async () => await readLoop());

            _btDevice.ConnectionStatusChanged += (sender, args) => {
                if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected) {
                    OnDeviceDisconnected?.Invoke(this, _btDevice.BluetoothAddress.ToString("X"));
                }
            };
        }

        public async Task<DataLinkSendResult> SendAsync(byte[] bytes) {
            try {
                _writer.WriteBytes(bytes);

                // StoreAsync pushes the buffered bytes to the socket; any exception from writing
                // or storing becomes a failed result with SLIP_ERROR instead of propagating.
                await _writer.StoreAsync().AsTask();
            } catch (Exception e) {
                return new DataLinkSendResult() {
                    Success = false,
                    ErrorMessage = $"Exception sending: {e}",
                    ErrorCode = SLIP_ERROR
                };
            }

            return new DataLinkSendResult() {
                Success = true
            };
        }



        public async Task readLoop() {
            while (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Connected) {
                // Upper bound for one load; in Partial mode fewer bytes may arrive, and all of
                // them are read through UnconsumedBufferLength.
                uint len = 256;

                var thisFramesBytes = new List<byte>();

                try {
                    //Load
                    await _reader.LoadAsync(len);

                    //Buffer
                    var byteArray = _reader.ReadBuffer(_reader.UnconsumedBufferLength).ToArray();

                    //Store
                    thisFramesBytes.AddRange(byteArray);
                } catch (Exception) {
                }

                // Bytes build up across reads; a frame is cut at every SLIP_END byte.
                foreach (var b in thisFramesBytes) {
                    _btFrameBufferChunk.Add(b);

                    // Example: reads of 01 02 C0 03 and then 04 C0 yield frames [01 02 C0] and [03
                    // 04 C0], with 03 waiting in the chunk between reads.
                    if (b == SLIP_END) {

                        //Lock and age in
                        lock (_btFrameBufferLock) {
                            // The chunk is copied into the shared list and replaced under the
                            // lock, so readFrameAsync never sees a half-added frame.
                            _btFrameBuffer.Add(_btFrameBufferChunk.ToArray());
                            _btFrameBufferChunk = new List<byte>();
                        }

                        //Fire off OBSN event
                        OnFrameReady?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }


        /// <summary>
        /// Polls the shared list every TASK_DELAY_MS until a frame exists or timeoutMs has passed;
        /// for example, timeoutMs 250 checks at about 0, 100 and 200 ms and then returns code 10.
        /// </summary>
        public async Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs) {
            var start = DateTime.Now;
            while ((DateTime.Now - start) < TimeSpan.FromMilliseconds(timeoutMs)) {

                //I own the lock and thats it
                lock (_btFrameBufferLock) {
                    //If there are frames in the buffer
                    if (_btFrameBuffer.Count > _consumeIndex) {
                        var bufferedFrame = _btFrameBuffer[_consumeIndex];
                        _consumeIndex++;

                        return new DataLinkReadResult<byte[]>() {
                            Success = true,
                            Data = bufferedFrame
                        };
                    } else {
                        // A drop is reported with code 11 only after every buffered frame has been
                        // read, so frames received before the disconnect are still delivered.
                        if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected) {
                            return new DataLinkReadResult<byte[]>() {
                                ErrorMessage = "Dive Computer Disconnected",
                                Success = false,
                                ErrorCode = 11
                            };
                        }
                    }
                }

                // The delay runs outside the lock, so the read loop can add frames in the
                // meantime.
                await Task.Delay(TASK_DELAY_MS);
            }

            return new DataLinkReadResult<byte[]>() {
                ErrorMessage = "Timeout exceeded",
                Success = false,
                ErrorCode = 10
            };
        }

        /// <summary>
        /// The socket and the device are disposed in both branches; when the device was already
        /// disconnected, the only difference is the failure result with code 12.
        /// </summary>
        public async Task<DisconnectFromDiveComputerResult> Disconnect() {
            if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected) {
                _socket.Dispose();
                _btDevice.Dispose();
                return new DisconnectFromDiveComputerResult() {
                    Success = false,
                    ErrorMessage = "Computer Already Disconnected",
                    ErrorCode = 12
                };
            }

            _socket.Dispose();
            _btDevice.Dispose();
            return new DisconnectFromDiveComputerResult() {
                Success = true,
            };
        }


        public int ConnectionType => TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.ConnectionType.BT_CLASSIC;
        /// <summary>
        /// Fixed at 1 for this link, whereas the LE link takes its protocol from its constructor.
        /// </summary>
        public int ConnectionProtocol => 1;

        /// <summary>
        /// Counts the frames received and not yet read.
        /// </summary>
        public int FramesReady => _btFrameBuffer.Count - _consumeIndex;
    }
}
