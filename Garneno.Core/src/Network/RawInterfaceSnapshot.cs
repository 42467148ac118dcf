using System.Net;
using System.Net.NetworkInformation;

namespace Garneno.Core.Network;

/// <summary>
/// One network interface's worth of state: name, description, type, operational status, physical address,
/// unicast IPs with prefixes, gateways, DNS servers and DHCP servers.
/// </summary>
public sealed record RawInterfaceSnapshot(
	string Name,
	string Description,
	NetworkInterfaceType InterfaceType,
	OperationalStatus OperationalStatus,
	byte[] PhysicalAddress,
	IReadOnlyList<UnicastBinding> UnicastAddresses,
	IReadOnlyList<IPAddress> GatewayAddresses,
	IReadOnlyList<IPAddress> DnsAddresses,
	IReadOnlyList<IPAddress> DhcpServerAddresses);
