namespace Garneno.Core.Parsing.Evtx;

/// <summary>What the first records of an .evtx file say about where it came from.</summary>
/// <param name="DominantChannel">The most frequent <c>Channel</c> among the sampled records; empty when none carried one.</param>
/// <param name="Providers">The distinct providers of the sampled records, in order of first appearance.</param>
/// <param name="KerberosTicketEvents">How many sampled records are Kerberos/NTLM ticket events (4768, 4769, 4776).</param>
/// <param name="RecordsSampled">How many records were read.</param>
public sealed record EvtxChannelProbeResult(
    string DominantChannel,
    IReadOnlyList<string> Providers,
    int KerberosTicketEvents,
    int RecordsSampled);

/// <summary>Reads the head of an exported event log to name its channel without parsing the whole file.</summary>
public static class EvtxChannelProbe
{
    public const int MaxRecords = 500;

    /// <summary>Null when the file is not a readable event log or holds no records.</summary>
    public static async Task<EvtxChannelProbeResult?> ProbeAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var channels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var providers = new List<string>();
        var kerberos = 0;
        var sampled = 0;
        try
        {
            await foreach (var record in EvtxManagedParser.ReadRecordsAsync(path, null, ct).ConfigureAwait(false))
            {
                sampled++;
                if (!string.IsNullOrEmpty(record.Channel))
                    channels[record.Channel] = channels.GetValueOrDefault(record.Channel) + 1;
                if (!string.IsNullOrEmpty(record.Provider) && !providers.Contains(record.Provider, StringComparer.OrdinalIgnoreCase))
                    providers.Add(record.Provider);
                if (record.EventId is 4768 or 4769 or 4776)
                    kerberos++;
                if (sampled == MaxRecords) break;
            }
        }
        catch (Exception ex) when (ex is EvtxFormatException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }

        if (sampled == 0) return null;
        var dominant = channels.Count == 0 ? string.Empty : channels.MaxBy(kv => kv.Value).Key;
        return new EvtxChannelProbeResult(dominant, providers, kerberos, sampled);
    }
}
