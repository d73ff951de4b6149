// Stand-in for the Windows Runtime's Windows.Foundation namespace; only what the library calls.
// It is not the Windows Runtime.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
