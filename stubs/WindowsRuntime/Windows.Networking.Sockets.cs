// Stand-in for the Windows Runtime's Windows.Networking.Sockets namespace: an RFCOMM socket to a
// simulated dive computer, which echoes what it is sent. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Storage.Streams;

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket = 0
    }

    public class StreamSocket : IDisposable
    {
        private EchoStream _stream;
        private SimulatedDevice _device;

        public IInputStream InputStream => _stream;
        public IOutputStream OutputStream => _stream;

        /// <summary>Opens the device's Classic link; fails for a device that is not in range.</summary>
        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            var device = ulong.TryParse(remoteHostName.RawName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address)
                ? SimulatedRadio.Find(address)
                : null;
            if (device == null || !device.InRange || !device.HasSerialPort)
                return Task.FromException(new InvalidOperationException($"No serial port answers at [{remoteHostName.RawName}] {remoteServiceName}"));
            _stream = device.OpenClassicLink();
            _device = device;
            return Task.CompletedTask;
        }

        /// <summary>Closing the socket drops the device's Classic link.</summary>
        public void Dispose() => _device?.DropClassicLink();
    }

    /// <summary>Both ends of a socket to a device that sends back every byte it receives.</summary>
    internal class EchoStream : IInputStream, IOutputStream
    {
        private readonly SimulatedDevice _device;
        private readonly List<byte> _pending = new List<byte>();
        private bool _closed;

        internal EchoStream(SimulatedDevice device) => _device = device;

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            var bytes = buffer.ToArray();
            lock (_pending)
            {
                if (_closed)
                    return Task.FromException<uint>(new ObjectDisposedException("StreamSocket"));
                _device.Written.Add(bytes);
                _pending.AddRange(bytes);
                Monitor.PulseAll(_pending);
            }
            return Task.FromResult((uint)bytes.Length);
        }

        /// <summary>Waits for count bytes, or with Partial for at least one; gives none once closed.</summary>
        public Task<IBuffer> ReadAsync(uint count, InputStreamOptions options) => Task.Run(() =>
        {
            lock (_pending)
            {
                while (!_closed && _pending.Count < (options == InputStreamOptions.Partial ? 1 : count))
                    Monitor.Wait(_pending);
                var length = (int)Math.Min(count, (uint)_pending.Count);
                var bytes = _pending.GetRange(0, length).ToArray();
                _pending.RemoveRange(0, length);
                return bytes.AsBuffer();
            }
        });

        internal void Close()
        {
            lock (_pending)
            {
                _closed = true;
                _pending.Clear();
                Monitor.PulseAll(_pending);
            }
        }
    }
}
