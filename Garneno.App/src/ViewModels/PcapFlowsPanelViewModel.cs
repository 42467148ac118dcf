using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Insights;
using Garneno.Core.Parsing;

namespace Garneno.App.ViewModels;

/// <summary>
/// Read-only list of PCAP flows rendered into the job detail view when a job
/// is selected. Re-loaded each time the user picks a different job — the row
/// set is bounded by job size and we don't yet need cross-job aggregation in
/// the UI.
/// </summary>
public sealed partial class PcapFlowsPanelViewModel : ObservableObject
{
    private const string AllProtocolsLabel = "All";

    public ObservableCollection<PcapFlowRow> Flows { get; } = new();
    public ObservableCollection<CaptureObservationRowViewModel> Observations { get; } = new();
    /// <summary>
    /// Seeded with the "All" entry so the protocol picker has a valid item before any load.
    /// </summary>
    public ObservableCollection<string> AvailableProtocols { get; } = new() { AllProtocolsLabel };

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlows))]
    private string _protocolFilter = AllProtocolsLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlows))]
    private string _sourceIpFilter = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlows))]
    private string _sourcePortFilter = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlows))]
    private string _destIpFilter = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFlows))]
    private string _destPortFilter = string.Empty;

    public bool HasObservations => Observations.Count > 0;

    public bool HasFlows => Flows.Count > 0;

    public bool HasAnyFlows => _allFlows.Count > 0;

    public event System.EventHandler<CaptureObservationHandoffRequestedEventArgs>? ObservationHandoffRequested;

    private List<PcapFlowRow> _allFlows = new();

    public void LoadFlows(IEnumerable<PcapFlow> flows)
    {
        ArgumentNullException.ThrowIfNull(flows);
        // A fresh list replaces the old one, and HasAnyFlows is raised after the rows are rebuilt.
        _allFlows = new List<PcapFlowRow>();
        foreach (var f in flows)
        {
            // Endpoints are split once at load so filtering never re-parses strings.
            var (srcIp, srcPort) = ParseEndpoint(f.Source, f.Protocol);
            var (dstIp, dstPort) = ParseEndpoint(f.Destination, f.Protocol);
            _allFlows.Add(new PcapFlowRow(
                Protocol: f.Protocol,
                SourceIp: srcIp,
                SourcePort: srcPort,
                DestIp: dstIp,
                DestPort: dstPort,
                PacketCount: f.PacketCount,
                BytesDisplay: FormatBytes(f.ByteCount),
                FirstSeenDisplay: FormatTimestamp(f.FirstSeen),
                DurationDisplay: FormatDuration(f.Duration),
                NetScalerDisplay: f.NetScalerMeta ?? string.Empty));
        }
        // Must run before ApplyFilters so a stale protocol choice is reset first. Resetting it
        // fires OnProtocolFilterChanged, which filters once already.
        RebuildAvailableProtocols();
        // Still needed, because an unchanged ProtocolFilter raises no change callback, and Flows
        // would otherwise keep the previous job's rows.
        ApplyFilters();
        OnPropertyChanged(nameof(HasAnyFlows));
    }

    public void LoadObservations(IEnumerable<SourceCaptureInsights> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        Observations.Clear();

        // Sources sort by name, while each source keeps the order of its RankedObservations.
        // OrderBy is stable, so duplicate names keep input order.
        foreach (var source in sources.OrderBy(s => s.SourceName, StringComparer.Ordinal))
        {
            foreach (var observation in source.RankedObservations)
            {
                Observations.Add(new CaptureObservationRowViewModel(source.SourceName, observation));
            }
        }

        OnPropertyChanged(nameof(HasObservations));
    }

    partial void OnProtocolFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSourceIpFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSourcePortFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnDestIpFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnDestPortFilterChanged(string value)
    {
        ApplyFilters();
    }

    [RelayCommand]
    private void ResetFilters()
    {
        // Each assignment that changes a value re-runs ApplyFilters on its own, so a reset can
        // rebuild Flows up to five times.
        ProtocolFilter = AllProtocolsLabel;
        SourceIpFilter = string.Empty;
        SourcePortFilter = string.Empty;
        DestIpFilter = string.Empty;
        DestPortFilter = string.Empty;
    }

    [RelayCommand]
    private void AskLilaAboutObservation(CaptureObservationRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Raised synchronously; with no subscriber nothing happens.
        ObservationHandoffRequested?.Invoke(this, new CaptureObservationHandoffRequestedEventArgs(row.SourceName, row.Observation));
    }

    private void RebuildAvailableProtocols()
    {
        AvailableProtocols.Clear();
        AvailableProtocols.Add(AllProtocolsLabel);
        // Stable ordinal order. Predictable for users.
        foreach (var proto in _allFlows
                     .Select(f => f.Protocol)
                     .Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal))
        {
            AvailableProtocols.Add(proto);
        }
        // If the previously chosen filter no longer exists for the new load,
        // drop back to "All" rather than silently rendering an empty list under
        // a stale "UDP" / similar selection.
        if (!AvailableProtocols.Contains(ProtocolFilter, StringComparer.Ordinal))
        {
            ProtocolFilter = AllProtocolsLabel;
        }
    }

    private void ApplyFilters()
    {
        Flows.Clear();
        foreach (var row in _allFlows)
        {
            if (MatchesFilters(row))
            {
                Flows.Add(row);
            }
        }

        OnPropertyChanged(nameof(HasFlows));
    }

    private bool MatchesFilters(PcapFlowRow row)
    {
        if (!string.Equals(ProtocolFilter, AllProtocolsLabel, StringComparison.Ordinal)
            && !string.Equals(row.Protocol, ProtocolFilter, StringComparison.Ordinal))
        {
            return false;
        }

        // Endpoint filters are case-insensitive *contains* matches — typing
        // "10.0.0.1" should hit both "10.0.0.10" and "10.0.0.123" because that
        // mirrors what analysts mean when they paste a partial output of `ss`.
        if (!ContainsCi(row.SourceIp, SourceIpFilter)) return false;
        if (!PortMatches(row.SourcePort, SourcePortFilter)) return false;
        if (!ContainsCi(row.DestIp, DestIpFilter)) return false;
        if (!PortMatches(row.DestPort, DestPortFilter)) return false;

        return true;
    }

    private static bool ContainsCi(string haystack, string needle)
    {
        // Only null or empty skips the filter; a whitespace-only IP filter is still searched for
        // as text.
        return string.IsNullOrEmpty(needle) || haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PortMatches(int? port, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }
        // Rows without a port never match a non-blank port filter, so setting one hides every
        // non-TCP/UDP flow.
        if (port is null)
        {
            return false;
        }
        // Exact match for ports — typing "443" should match port 443, not 4430
        // or 4435. If we found that users always wanted partial port matching
        // we'd loosen this, but mirroring the IP filter behaviour ("contains")
        // would surface stray matches that read as wrong to network engineers.
        return string.Equals(port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), filter.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// PcapFlow shoves port into Source/Destination as "ip:port". Pull it back
    /// apart for the UI columns. IPv6 has colons inside the IP, so we split on
    /// the *last* colon — guaranteed to be the port separator since the parser
    /// always emits one.
    /// </summary>
    private static (string Ip, int? Port) ParseEndpoint(string endpoint, string protocol)
    {
        // Only TCP and UDP endpoints carry a port; anything else keeps the raw endpoint and a null
        // port.
        if (protocol != "TCP" && protocol != "UDP")
        {
            return (endpoint, null);
        }

        var lastColon = endpoint.LastIndexOf(':');
        // Below 1 means no colon or a leading colon; the upper bound rejects a trailing colon,
        // which would leave an empty port string.
        if (lastColon <= 0 || lastColon >= endpoint.Length - 1)
        {
            return (endpoint, null);
        }

        if (!int.TryParse(endpoint[(lastColon + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port)
            || port is < 0 or > 65535)
        {
            return (endpoint, null);
        }

        return (endpoint[..lastColon], port);
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units (1024-based). Wireshark uses 1024 too in the capinfos output,
        // so users coming from CLI work won't see jarring mismatches between
        // tools.
        return bytes switch
        {
            >= 1L << 30 => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 30):F1} GB"),
            >= 1L << 20 => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 20):F1} MB"),
            >= 1L << 10 => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 10):F1} KB"),
            _ => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes} B")
        };
    }

    private static string FormatTimestamp(DateTimeOffset? ts)
    {
        if (ts is null)
        {
            return "—";
        }
        // Only the UTC time of day is shown, so flows on different dates can read alike.
        return ts.Value.UtcDateTime.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " UTC";
    }

    private static string FormatDuration(TimeSpan? duration)
    {
        if (duration is null)
        {
            return "—";
        }
        var d = duration.Value;
        // Two coarse units from an hour up, whole minutes and seconds from a
        // minute up, seconds with one decimal from a second up, and
        // milliseconds below that.
        if (d.TotalHours >= 1)
        {
            // Seconds are dropped here, e.g. 4530 s gives "1h 15m"; 90 s gives "1m 30s" below.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)d.TotalHours}h {d.Minutes}m");
        }
        if (d.TotalMinutes >= 1)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)d.TotalMinutes}m {d.Seconds}s");
        }
        if (d.TotalSeconds >= 1)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{d.TotalSeconds:F1} s");
        }
        // Durations under half a millisecond round to "0 ms".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{d.TotalMilliseconds:F0} ms");
    }
}
