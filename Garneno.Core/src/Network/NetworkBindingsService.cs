/*
 * Builds a point-in-time picture of the host's network interfaces by reading raw interface data
 * from an injected source and turning each entry into display strings. GetCurrentAsync gets the
 * raw list, formats each entry with FormatInterface, and stamps the result with the host name and
 * the current UTC time from the TimeProvider. All of the work runs synchronously, and the returned
 * task is already complete. FormatInterface drops IPv4 169.254/16 addresses and IPv6 link-local
 * and site-local addresses. It writes the remaining addresses in address/prefix form using
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.Core.Network;

public sealed class NetworkBindingsService : INetworkBindingsService
{
    private readonly INetworkInterfaceSource _source;
    private readonly TimeProvider _timeProvider;

    public NetworkBindingsService(INetworkInterfaceSource source, TimeProvider timeProvider)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public Task<NetworkSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before any work starts, because the source calls do
        // not receive the token.
        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyList<RawInterfaceSnapshot> raws = _source.GetInterfaceSnapshots();
        // Each raw entry yields exactly one formatted entry in the same order, so the list
        // capacity is the raw count.
        var interfaces = new List<NetworkInterfaceInfo>(raws.Count);
        foreach (RawInterfaceSnapshot raw in raws)
        {
            interfaces.Add(FormatInterface(raw));
        }

        return Task.FromResult(new NetworkSnapshot(
            _source.GetHostName(),
            interfaces,
            _timeProvider.GetUtcNow()));
    }

    internal static NetworkInterfaceInfo FormatInterface(RawInterfaceSnapshot raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var ipv4 = new List<string>();
        var ipv6 = new List<string>();

        foreach (UnicastBinding b in raw.UnicastAddresses)
        {
            if (b.Address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (IsIPv4LinkLocal(b.Address)) continue; // skip 169.254/16
                ipv4.Add(FormatCidr(b.Address, b.PrefixLength));
            }
            else if (b.Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 link-local (fe80::/10) and site-local (fec0::/10) addresses are dropped,
                // and addresses of any other family are ignored entirely.
                if (b.Address.IsIPv6LinkLocal || b.Address.IsIPv6SiteLocal) continue;
                ipv6.Add(FormatCidr(b.Address, b.PrefixLength));
            }
        }

        return new NetworkInterfaceInfo(
            Name: raw.Name,
            Description: raw.Description,
            InterfaceType: FormatInterfaceType(raw.InterfaceType),
            IsOperational: raw.OperationalStatus == OperationalStatus.Up,
            MacAddress: FormatMac(raw.PhysicalAddress),
            IPv4Addresses: ipv4,
            IPv6Addresses: ipv6,
            Gateways: FormatAddresses(raw.GatewayAddresses),
            DnsServers: FormatAddresses(raw.DnsAddresses),
            DhcpServers: FormatAddresses(raw.DhcpServerAddresses));
    }

    private static bool IsIPv4LinkLocal(IPAddress address)
    {
        // AddressFamily was checked by the caller
        byte[] arr = address.GetAddressBytes();
        return arr.Length == 4 && arr[0] == 169 && arr[1] == 254;
    }

    private static string FormatCidr(IPAddress address, int prefixLength)
        => string.Create(CultureInfo.InvariantCulture, $"{address}/{prefixLength}");

    private static List<string> FormatAddresses(IReadOnlyList<IPAddress> addresses)
    {
        if (addresses.Count == 0) return [];
        var result = new List<string>(addresses.Count);
        foreach (IPAddress a in addresses) result.Add(a.ToString());
        return result;
    }

    private static string FormatMac(byte[] mac)
    {
        if (mac.Length == 0) return string.Empty;
        // Each byte needs two hex digits plus a separator, which leaves one spare character.
        var sb = new StringBuilder(mac.Length * 3);
        for (int i = 0; i < mac.Length; i++)
        {
            if (i > 0) sb.Append('-');
            // For example, bytes 00 1A 2B become "00-1A-2B".
            sb.Append(mac[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static string FormatInterfaceType(NetworkInterfaceType type)
        => type.ToString();
}
