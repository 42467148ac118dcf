using System.Net;
using System.Net.NetworkInformation;

namespace Garneno.Core.Network;

/// <summary>The interfaces of this machine through <see cref="NetworkInterface"/>.</summary>
public sealed class SystemNetworkInterfaceSource : INetworkInterfaceSource
{
    public string GetHostName() => Dns.GetHostName();

    public IReadOnlyList<RawInterfaceSnapshot> GetInterfaceSnapshots()
    {
        var snapshots = new List<RawInterfaceSnapshot>();
        // Each interface the OS reports becomes one snapshot, including interfaces that are down.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = nic.GetIPProperties();
            // DhcpServerAddresses is not supported on macOS, so an empty list is passed there
            // instead of calling it.
            snapshots.Add(new RawInterfaceSnapshot(
                nic.Name,
                nic.Description,
                nic.NetworkInterfaceType,
                nic.OperationalStatus,
                nic.GetPhysicalAddress().GetAddressBytes(),
                properties.UnicastAddresses.Select(u => new UnicastBinding(u.Address, u.PrefixLength)).ToList(),
                properties.GatewayAddresses.Select(g => g.Address).ToList(),
                properties.DnsAddresses.ToList(),
                OperatingSystem.IsMacOS() ? [] : properties.DhcpServerAddresses.ToList()));
        }

        return snapshots;
    }
}
