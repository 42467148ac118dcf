/*
 * Immutable per-interface result holding strings only: CIDR addresses, dash-separated hex MAC
 * (empty when absent), and server address lists.
 */
using System.Collections.Generic;

namespace Garneno.Core.Network;

public sealed record NetworkInterfaceInfo(
    string Name,
    string Description,
    string InterfaceType,
    bool IsOperational,
    string MacAddress,
    IReadOnlyList<string> IPv4Addresses,
    IReadOnlyList<string> IPv6Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    IReadOnlyList<string> DhcpServers);
