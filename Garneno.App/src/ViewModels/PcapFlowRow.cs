using System.Globalization;

namespace Garneno.App.ViewModels;

/// <summary>
/// One network flow from a packet capture, with display-ready
/// columns. Ports are optional; their display forms are empty
/// when absent.
/// </summary>
public sealed record PcapFlowRow(
    string Protocol,
    string SourceIp,
    int? SourcePort,
    string DestIp,
    int? DestPort,
    long PacketCount,
    string BytesDisplay,
    string FirstSeenDisplay,
    string DurationDisplay,
    string NetScalerDisplay = "")
{
    /// <summary>
    /// Invariant culture keeps the digits free of locale-specific formatting. A null port shows as
    /// an empty string.
    /// </summary>
    public string SourcePortDisplay
        => SourcePort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Follows the same rule as SourcePortDisplay: invariant digits, or empty when there is no
    /// port.
    /// </summary>
    public string DestPortDisplay
        => DestPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
