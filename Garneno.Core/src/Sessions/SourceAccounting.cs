using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Garneno.Core.Models;

namespace Garneno.Core.Sessions;

/// <summary>
/// Derives a "what was ingested" summary from the shelf's own accounting
/// (<see cref="LogSource"/>) so the surface can be explicit about what went
/// in, without inventing counts the shelf doesn't track. No new state — purely
/// a presentation over <see cref="LogSourceManager.Sources"/>.
/// </summary>
public static class SourceAccounting
{
    // Origin labels, ordered for stable output.
    private static readonly (SourceOrigin Origin, string Label)[] OriginLabels =
    [
        (SourceOrigin.OpenDialog, "opened via file picker"),
        (SourceOrigin.DragDrop, "dropped onto the window"),
        (SourceOrigin.FolderScan, "found by folder scan"),
        (SourceOrigin.CliArgs, "passed on the command line"),
        (SourceOrigin.ProjectOpen, "reopened from a project"),
        (SourceOrigin.PastedText, "pasted as text"),
        (SourceOrigin.Workflow, "collected by a workflow"),
        (SourceOrigin.Converted, "converted in-app"),
        (SourceOrigin.ChatRequest, "loaded from chat"),
        (SourceOrigin.OsEventChannel, "read from OS event channels"),
        (SourceOrigin.WindowsDump, "synthesized from dump analysis"),
        (SourceOrigin.SyslogCapture, "captured from live syslog"),
        (SourceOrigin.Unknown, "origin not recorded")
    ];

    /// <summary>
    /// A compact, multi-line accounting of what's currently loaded.
    /// Returns an empty string when nothing is loaded, so callers can suppress
    /// any surrounding affordance.
    /// </summary>
    public static string Describe(IReadOnlyList<LogSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // Empty input yields an empty string instead of a bare "0 sources" header.
        if (sources.Count == 0)
        {
            return string.Empty;
        }

        var byOrigin = new Dictionary<SourceOrigin, int>();
        // Ordinal set: paths differing only in case count as separate archives.
        var archives = new HashSet<string>(StringComparer.Ordinal);
        int extractedFromArchive = 0;
        int duplicates = 0;

        foreach (LogSource source in sources)
        {
            if (source.Origin == SourceOrigin.ArchiveMember)
            {
                extractedFromArchive++;
                // A member with no recorded parent still counts as extracted but adds no archive,
                // so the bullet can read "3 extracted from 0 archives".
                if (source.ParentArchivePath is { } parent)
                {
                    archives.Add(parent);
                }
            }
            else
            {
                // Archive members are left out of the per-origin bullets and reported only in the
                // archive bullet, so each source is counted exactly once across the origin and
                // archive lines.
                byOrigin[source.Origin] = byOrigin.GetValueOrDefault(source.Origin) + 1;
            }

            // Duplicates are counted on top of the origin tallies rather than removed from them,
            // so the bullets can add up to more than the header total.
            if (source.DuplicateOfSourceId is not null)
            {
                duplicates++;
            }
        }

        var sb = new StringBuilder();
        // Invariant culture keeps counts free of locale digit grouping, e.g. "1234 sources" rather
        // than "1,234 sources".
        sb.Append(CultureInfo.InvariantCulture, $"{sources.Count} {(sources.Count == 1 ? "source" : "sources")}");
        // Walking the fixed label table, not the dictionary, keeps bullet order stable between
        // calls; an origin missing from the table is counted but never printed.
        foreach ((SourceOrigin origin, string label) in OriginLabels)
        {
            if (byOrigin.TryGetValue(origin, out int count))
            {
                sb.Append(CultureInfo.InvariantCulture, $"\n• {count} {label}");
            }
        }

        if (extractedFromArchive > 0)
        {
            string archiveWord = archives.Count == 1 ? "1 archive" : $"{archives.Count} archives";
            sb.Append(CultureInfo.InvariantCulture, $"\n• {extractedFromArchive} extracted from {archiveWord}");
        }

        if (duplicates > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n• {duplicates} {(duplicates == 1 ? "duplicate" : "duplicates")} of an already-open path (flagged, still loaded)");
        }

        return sb.ToString();
    }
}
