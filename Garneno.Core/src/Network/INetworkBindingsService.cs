using System.Net;

namespace Garneno.Core.Network;

/// <summary>This machine's host name and network interfaces, as shown beside the syslog listener.</summary>
public interface INetworkBindingsService
{
    Task<NetworkSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default);
}

/// <summary>One unicast address of an interface and its prefix length.</summary>
public sealed record UnicastBinding(IPAddress Address, int PrefixLength);

/// <summary>Reads the raw interface data the bindings service formats.</summary>
public interface INetworkInterfaceSource
{
    string GetHostName();

    IReadOnlyList<RawInterfaceSnapshot> GetInterfaceSnapshots();
}
