/*
 * Carries frames over a Bluetooth LE GATT characteristic on Windows. Outgoing bytes are split into
 * chunks sized by the session's maximum PDU, capped lower for the PCHMP protocol, and written in
 * order without response. Incoming notifications arrive through ValueChanged and are fed to a
 * chunked receive buffer. Each time that buffer reports a complete frame, the frame joins a locked
 * queue and OnFrameReady fires. readFrameAsync polls the queue and removes frames from its front,
 * and Disconnect detaches the notification handler before disposing the device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Assets.Scripts.DeviceCommunication;
using SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using DisconnectFromDiveComputerResult = TELRELOR.DeviceCommunication.Discovery.DisconnectFromDiveComputerResult;


namespace TELRELOR.DeviceCommunication.DataLink.BluetoothLE.Windows10 
{
    public class Win10BTLEDatalink : IDiveComputerDataLink
    {
        /// <summary>
        /// Error code returned when chunking yields no chunks.
        /// </summary>
        public const int CHUNK_FAIL = 13;
        public const int TASK_DELAY_MS = 100;
        /// <summary>
        /// Subtracted from MAX_MTU_HEADER_SIZE to get the size of 58 passed to the chunker for
        /// PCHMP.
        /// </summary>
        public const int HEADER_BYTES = 2;
        public const int MAX_MTU_HEADER_SIZE = 60;


        //Common vars
        private readonly object _btFrameBufferLock = new object();
        /// <summary>
        /// Queue of completed frames; readFrameAsync removes entries from index 0, so FramesReady
        /// is simply its Count.
        /// </summary>
        private List<byte[]> _btFrameBuffer = new List<byte[]>();

        // BTLE Vars
        private BluetoothLEDevice _bluetoothLEDevice = null;
        private GattCharacteristic _shearwaterCharacteristic = null;
        /// <summary>
        /// Collects the pieces of the frame in progress and is replaced with a new instance after
        /// each completed frame.
        /// </summary>
        private BluetoothLEChunkedReceiveBuffer _bluetoothLeChunkedReceiveBuffer = new BluetoothLEChunkedReceiveBuffer();


        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnFrameReady;

        public Win10BTLEDatalink(BluetoothLEDevice bluetoothLEDevice, GattCharacteristic gattCharacteristic, int connectionProtocol)
        {
            _bluetoothLEDevice = bluetoothLEDevice;
            _shearwaterCharacteristic = gattCharacteristic;
            ConnectionProtocol = connectionProtocol;

            // Incoming data arrives only through this handler, and Disconnect removes it.
            _shearwaterCharacteristic.ValueChanged += OnBtleValueChanged;

            // Reports the drop with the device address as uppercase hex.
            void BluetoothLeDeviceOnConnectionStatusChanged(BluetoothLEDevice sender, object args)
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    OnDeviceDisconnected?.Invoke(this, sender.BluetoothAddress.ToString("X"));
                }
            }

            _bluetoothLEDevice.ConnectionStatusChanged += BluetoothLeDeviceOnConnectionStatusChanged;
        }




        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            // After Disconnect the characteristic is null, so sends fail here with code 9.
            if (_bluetoothLEDevice == null || _shearwaterCharacteristic == null)
                return new DataLinkSendResult()
                {
                    Success = false,
                    ErrorCode = 9,
                    ErrorMessage = "Device is disconnected. Cannot send data"
                };

            var chunkedData = new List<byte[]>();

            //if PCHMP down on the down char, limit the MTU to 58
            if (ConnectionProtocol == TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.ConnectionType.PCHMP)
            {
                // Takes the smaller of 58 and the session's MaxPduSize: a MaxPduSize of 247 gives
                // 58, and a MaxPduSize of 23 gives 23.
                var mtu = Math.Min(MAX_MTU_HEADER_SIZE-HEADER_BYTES,(int) _shearwaterCharacteristic.Service.Session.MaxPduSize);
                chunkedData = BluetoothLeChunker.ChunkData(bytes, mtu); 
            }
            else
            {
                // Other protocols chunk to the session's full MaxPduSize.
                chunkedData =  BluetoothLeChunker.ChunkData(bytes,_shearwaterCharacteristic.Service.Session.MaxPduSize);
            }
            
            

            if (chunkedData.Count <= 0)
                return new DataLinkSendResult()
                {
                    Success = false,
                    ErrorMessage = "[DataLink] Data Not Chunked",
                    ErrorCode = CHUNK_FAIL
                };

            // Chunks are written in order and the first failing status stops the loop, so earlier
            // chunks may already have been written.
            foreach (var chunk in chunkedData)
            {
                switch (await _shearwaterCharacteristic.WriteValueAsync(chunk.AsBuffer(), GattWriteOption.WriteWithoutResponse))
                {
                    case GattCommunicationStatus.Success:
                        //AllGood
                        break;
                    case GattCommunicationStatus.Unreachable:
                        return new DataLinkSendResult()
                        {
                            Success = false,
                            ErrorMessage = "[DataLink] Device is unreachable",
                            ErrorCode = 2
                        };
                    case GattCommunicationStatus.ProtocolError:
                        return new DataLinkSendResult()
                        {
                            Success = false,
                            ErrorMessage = "[DataLink] Protocol Error",
                            ErrorCode = 4
                        };
                    case GattCommunicationStatus.AccessDenied:
                        return new DataLinkSendResult()
                        {
                            Success = false,
                            ErrorMessage = "[DataLink] Access Denied",
                            ErrorCode = 3
                        };
                    // Any other status throws instead of returning a result.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return new DataLinkSendResult()
            {
                Success = true
            };
        }











        /// <summary>
        /// Waits until endTime for a frame and checks every TASK_DELAY_MS; its error codes match
        /// the classic link's, 11 for a drop and 10 for a timeout.
        /// </summary>
        public async Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs)
        {
            var startTime = DateTime.Now;
            var endTime = startTime.AddMilliseconds(timeoutMs);

            while (DateTime.Now < endTime)
            {
                //I own the lock and thats it
                lock (_btFrameBufferLock)
                {
                    //If there are frames in the buffer
                    if (_btFrameBuffer.Count > 0)
                    {
                        var bufferedFrame = _btFrameBuffer[0];
                        // Removing the front entry keeps frames in first-in, first-out order.
                        _btFrameBuffer.RemoveAt(0);

                        return new DataLinkReadResult<byte[]>()
                        {
                            Success = true,
                            Data = bufferedFrame
                        };
                    }
                    else
                    {
                        // A null characteristic means Disconnect has already run; either condition
                        // returns code 11, but only once the queue is empty.
                        if (_shearwaterCharacteristic == null || _bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                        {
                            return new DataLinkReadResult<byte[]>()
                            {
                                ErrorMessage = "Dive Computer Disconnected",
                                Success = false,
                                ErrorCode = 11
                            };
                        }
                    }
                }

                await Task.Delay(TASK_DELAY_MS);
            }

            return new DataLinkReadResult<byte[]>()
            {
                ErrorMessage = "Timeout exceeded",
                Success = false,
                ErrorCode = 10
            };
        }


        /// <summary>
        /// Each notification's value goes to the receive buffer, which decides when a frame is
        /// complete.
        /// </summary>
        private async void OnBtleValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            _bluetoothLeChunkedReceiveBuffer.OnData(args.CharacteristicValue.ToArray());
            if (_bluetoothLeChunkedReceiveBuffer.Complete == true)
            {
                lock (_btFrameBufferLock)
                {
                    _btFrameBuffer.Add(_bluetoothLeChunkedReceiveBuffer.Data);
                }
                // A fresh buffer makes the next notification start a new frame.
                _bluetoothLeChunkedReceiveBuffer = new BluetoothLEChunkedReceiveBuffer();

                // The event is raised outside the lock, after the frame is already in the queue.
                OnFrameReady?.Invoke(this, EventArgs.Empty);
            }
        }


        public async Task<DisconnectFromDiveComputerResult> Disconnect()
        {
            // Unsubscribing first stops new frames from being queued, and nulling the field makes
            // SendAsync and readFrameAsync treat the link as disconnected.
            _shearwaterCharacteristic?.ValueChanged -= OnBtleValueChanged;
            _shearwaterCharacteristic = null;

            // The device is disposed in both branches; a device that was already disconnected only
            // changes the result to failure code 12.
            if (_bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                _bluetoothLEDevice.Dispose();
                return new DisconnectFromDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Computer Already Disconnected",
                    ErrorCode = 12
                };
            }


            _bluetoothLEDevice.Dispose();
            return new DisconnectFromDiveComputerResult()
            {
                Success = true,
            };
        }

        public int ConnectionType => TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection.ConnectionType.BT_LE;
        public int ConnectionProtocol { get; }

        public int FramesReady => _btFrameBuffer.Count;
    }
}
