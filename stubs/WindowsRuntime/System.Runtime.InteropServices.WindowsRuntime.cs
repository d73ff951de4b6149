// Stand-in for the byte array and IBuffer conversions of the Windows Runtime interop; only what
// the library calls. It is not the Windows Runtime.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static byte[] ToArray(this IBuffer source) => (byte[])((ByteBuffer)source).Bytes.Clone();
    }
}
