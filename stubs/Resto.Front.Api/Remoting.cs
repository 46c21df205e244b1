// Stand-in for .NET Framework remoting, which the real host runs plugins over and .NET 10 does not have.
// The plugin catches this exception when the host's proxies are already disconnected at shutdown;
// the in-memory front has no proxies and never throws it.
namespace System.Runtime.Remoting
{
    public class RemotingException : SystemException { }
}
