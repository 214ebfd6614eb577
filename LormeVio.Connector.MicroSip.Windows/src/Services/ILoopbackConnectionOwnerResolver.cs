using System.Net;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Resolves the owning user of a local TCP connection on the loopback
/// interface.
/// </summary>
public interface ILoopbackConnectionOwnerResolver
{
    /// <summary>
    /// True if the process owning <paramref name="remoteAddress"/>:<paramref name="remotePort"/>
    /// belongs to the same user as the running bridge.
    /// </summary>
    bool IsSameUser(IPAddress remoteAddress, int remotePort, int localPort, out int owningProcessId);
}
