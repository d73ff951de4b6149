// Stand-in for the Windows Runtime's Windows.Storage.Streams namespace; only what the library
// calls. It is not the Windows Runtime.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IInputStream
    {
        /// <summary>
        /// The Windows Runtime's ReadAsync also takes a buffer to fill and returns an asynchronous
        /// operation with progress. This stub takes only the count and options and returns a Task.
        /// </summary>
        Task<IBuffer> ReadAsync(uint count, InputStreamOptions options);
    }

    public interface IOutputStream
    {
        Task<uint> WriteAsync(IBuffer buffer);
    }

    internal class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] bytes) => Bytes = bytes;

        internal byte[] Bytes { get; }
        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly IInputStream _stream;
        private readonly List<byte> _loaded = new List<byte>();

        public DataReader(IInputStream inputStream) => _stream = inputStream;

        public InputStreamOptions InputStreamOptions { get; set; }
        public uint UnconsumedBufferLength => (uint)_loaded.Count;

        /// <summary>Loads bytes from the stream into the reader; answers how many came.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var bytes = (await _stream.ReadAsync(count, InputStreamOptions)).ToArray();
            _loaded.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer ReadBuffer(uint length)
        {
            if (length > _loaded.Count)
                throw new ArgumentOutOfRangeException(nameof(length));
            var bytes = _loaded.GetRange(0, (int)length).ToArray();
            _loaded.RemoveRange(0, (int)length);
            return bytes.AsBuffer();
        }
    }

    public class DataWriter
    {
        private readonly IOutputStream _stream;
        private readonly List<byte> _unstored = new List<byte>();

        public DataWriter(IOutputStream outputStream) => _stream = outputStream;

        public void WriteBytes(byte[] value) => _unstored.AddRange(value);

        /// <summary>Writes the bytes written so far to the stream.</summary>
        public DataWriterStoreOperation StoreAsync()
        {
            var bytes = _unstored.ToArray();
            _unstored.Clear();
            return new DataWriterStoreOperation(_stream.WriteAsync(bytes.AsBuffer()));
        }
    }

    public class DataWriterStoreOperation
    {
        private readonly Task<uint> _task;

        internal DataWriterStoreOperation(Task<uint> task) => _task = task;

        public Task<uint> AsTask() => _task;
    }
}
