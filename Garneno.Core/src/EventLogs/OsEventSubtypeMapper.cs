/*
 * Turns an event source descriptor into a subtype hint with a fixed 0.95 confidence. Only OS
 * channel sources get a hint: the journald id maps to its own label, the macOS unified log id gets
 * none, and any other id is treated as a Windows Event Log channel whose label comes from
 * WindowsEventChannelMap.
 */
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Sessions;

namespace Garneno.Core.EventLogs;

/// <summary>
/// Deterministic subtype hints for OS event streams.
/// </summary>
public static class OsEventSubtypeMapper
{
    public const string JournaldLabel = "journald";

    public const double DeterministicConfidence = 0.95;

    public static EventStreamTypeHint? Map(EventSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        if (descriptor.Kind != EventSourceKind.OsChannel)
        {
            return null;
        }

        if (string.Equals(descriptor.Id, JournaldLabel, StringComparison.Ordinal))
        {
            return new EventStreamTypeHint(
                JournaldLabel,
                DeterministicConfidence,
                "Linux systemd journal (live journald stream).");
        }

        if (string.Equals(descriptor.Id, "macos-unified-log", StringComparison.Ordinal))
        {
            return null;
        }

        // An id the channel map does not recognise still yields a hint, with a generic
        // unknown-channel label rather than null.
        var subtype = WindowsEventChannelMap.SubtypeLabelForChannel(descriptor.Id) ?? "windows eventlog unknown channel";
        return new EventStreamTypeHint(
            subtype,
            DeterministicConfidence,
            string.Create(
                CultureInfo.InvariantCulture,
                $"Windows Event Log channel (live) — {descriptor.Id}."));
    }
}
