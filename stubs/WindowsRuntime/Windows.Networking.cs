// Stand-in for the Windows Runtime's Windows.Networking namespace; only what the library calls.
// It is not the Windows Runtime.
namespace Windows.Networking
{
    public class HostName
    {
        public HostName(string hostName) => RawName = hostName;

        public string RawName { get; }
    }
}
