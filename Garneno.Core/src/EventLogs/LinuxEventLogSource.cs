using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Core.EventLogs;

/// <summary>
/// Linux system-journal source backed by <c>journalctl</c>. Discovery is
/// cheap (a single bounded parse) and never throws on missing journal access;
/// reads stream machine-readable JSON lines via
/// <see cref="IProcessRunner.StreamLinesAsync"/> so the UI thread and memory
/// stay flat on huge journals.
/// </summary>
public sealed partial class LinuxEventLogSource : IEventLogSource
{
    /// <summary>Stable source ID.</summary>
    public const string JournalId = "journald";

    // One read progress event per this many mapped lines: a full journald
    // capture can be millions of lines long.
    private const int ReadProgressStride = 1000;

    private readonly IProcessRunner _runner;
    private readonly ILogger<LinuxEventLogSource> _logger;

    /// <summary>
    /// Creates the source around the process-launching seam so every
    /// <c>journalctl</c> invocation stays testable without a real journal;
    /// <paramref name="logger"/> defaults to a no-op sink.
    /// </summary>
    public LinuxEventLogSource(IProcessRunner runner, ILogger<LinuxEventLogSource>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
        _logger = logger ?? NullLogger<LinuxEventLogSource>.Instance;
    }

    /// <summary>Whether the running OS is Linux.</summary>
    public bool IsSupportedOnThisOs => OperatingSystem.IsLinux();

    /// <summary>Owns the single Linux journal source by its stable ID.</summary>
    public bool Owns(EventSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // On a non-Linux OS this source owns nothing, even when the descriptor carries its ID.
        return IsSupportedOnThisOs && string.Equals(descriptor.Id, JournalId, StringComparison.Ordinal);
    }

    public async Task<IReadOnlyList<EventSourceDescriptor>> DiscoverAsync(
        IProgress<EventSourceDiscoveryProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!IsSupportedOnThisOs)
        {
            return Array.Empty<EventSourceDescriptor>();
        }

        // The first report has no item, for a "starting" state. The second names the journal as
        // the single item being probed.
        progress?.Report(new EventSourceDiscoveryProgress(0, 1, null));
        progress?.Report(new EventSourceDiscoveryProgress(0, 1, JournalId));

        ProcessResult result;
        try
        {
            // A bounded last-record parse (-n 1) proves the journal is
            // openable without streaming anything; access decision:
            // success ⇒ Full, non-zero exit ⇒ NeedsElevation, missing
            // journalctl ⇒ NotPresent.
            result = await _runner.RunAsync(
                    "journalctl",
                    ["-o", "json", "-n", "1", "--no-pager"],
                    ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch below, so a cancelled discovery
            // does not turn into a NotPresent descriptor.
            throw;
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // Any run-level failure (missing journalctl, sandbox denial,
            // fork limits) is "this OS has no journal surface" to callers,
            // not a crash — discovery is expected to be quick and lenient.
            LogJournalLaunchFailed(ex.Message);
            // A final 1-of-1 report is still sent on this failure path, so a progress display
            // always reaches completion.
            progress?.Report(new EventSourceDiscoveryProgress(1, 1, null));
            return new[]
            {
                new EventSourceDescriptor(JournalId, "Linux system journal (journald)",
                    EventSourceKind.OsChannel, AccessState.NotPresent,
                    "journalctl is not available on this machine.",
                    RequiresElevation: false, ApproxRecordCount: null),
            };
        }

        // Only the exit code is looked at here; the output of the single record is never parsed.
        // Any non-zero exit is reported as a need for elevation, even when something other than
        // permissions caused it.
        var accessible = result.ExitCode == 0;
        var state = accessible ? AccessState.Full : AccessState.NeedsElevation;
        string? reason = accessible
            ? null
            : "Access denied — add your user to the 'systemd-journal' group or relaunch elevated.";

        progress?.Report(new EventSourceDiscoveryProgress(1, 1, null));

        return new[]
        {
            new EventSourceDescriptor(JournalId, "Linux system journal (journald)",
                EventSourceKind.OsChannel, state, reason,
                RequiresElevation: !accessible, ApproxRecordCount: null),
        };
    }

    public IAsyncEnumerable<LogLine> ReadAsync(
        EventSourceDescriptor source,
        EventTimeWindow window,
        Guid sourceId,
        IProgress<EventSourceReadProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(window);
        // ReadCoreAsync runs lazily, so an unsupported OS yields an empty sequence only when
        // enumeration starts, and throws nothing.
        return ReadCoreAsync(source, window, sourceId, progress, ct);
    }

    /// <summary>
    /// Inner iterator: separated from the public <see cref="ReadAsync"/>
    /// wrapper so argument validation throws eagerly at call time instead
    /// of lazily on the first <c>MoveNextAsync</c>.
    /// </summary>
    private async IAsyncEnumerable<LogLine> ReadCoreAsync(
        EventSourceDescriptor source,
        EventTimeWindow window,
        Guid sourceId,
        IProgress<EventSourceReadProgress>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!IsSupportedOnThisOs)
        {
            yield break;
        }

        IReadOnlyList<string> args =
        [
            "-o", "json",
            "--since", window.StartIso8601Utc(),
            "--until", window.EndIso8601Utc(),
            "--no-pager",
        ];

        progress?.Report(new EventSourceReadProgress(0, 0, source.DisplayName));
        long mapped = 0;
        await foreach (var jsonLine in _runner.StreamLinesAsync("journalctl", args, ct).ConfigureAwait(false))
        {
            // This lets a cancellation stop the loop between lines, even when the runner keeps
            // yielding lines without checking the token itself.
            ct.ThrowIfCancellationRequested();

            // Blank lines take no line number and are not logged as malformed.
            if (string.IsNullOrWhiteSpace(jsonLine))
            {
                continue;
            }

            // The number handed out is mapped + 1, so skipped or blank records take no number and
            // the yielded lines run 1, 2, 3 with no gaps.
            var line = TryMapJournalLine(jsonLine, sourceId, mapped + 1);
            if (line is null)
            {
                continue;
            }

            mapped++;
            // Progress is reported only on every thousandth mapped line, for example at 1000 and
            // 2000 but not at 1500. The report after the loop then gives the exact final count.
            if (mapped % ReadProgressStride == 0)
            {
                progress?.Report(new EventSourceReadProgress(
                    (int)Math.Min(mapped, int.MaxValue), 0, source.DisplayName));
            }

            yield return line;
        }

        progress?.Report(new EventSourceReadProgress(
            (int)Math.Min(mapped, int.MaxValue), 0, source.DisplayName));
    }

    /// <summary>
    /// Maps one <c>journalctl -o json</c> record to a <see cref="LogLine"/>;
    /// returns <c>null</c> for lines that are not valid JSON objects (never
    /// throws — journald emits odd records for truncated fields). Internal
    /// so pure mapping is testable without invoking journalctl.
    /// </summary>
    internal LogLine? TryMapJournalLine(string jsonLine, Guid sourceId, long lineNumber)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonLine);
            var root = document.RootElement;
            // Valid JSON that is not an object, such as an array or a bare string, is dropped
            // without being logged.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var message = ReadStringField(root, "MESSAGE");
            var unit = ReadStringField(root, "_SYSTEMD_UNIT");
            var identifier = ReadStringField(root, "SYSLOG_IDENTIFIER");
            var priority = ReadStringField(root, "PRIORITY");
            var timestamp = ParseRealtimeTimestamp(root);
            // When the timestamp is missing or cannot be parsed, the rendered line starts with an
            // empty timestamp field, and the LogLine has a null timestamp.
            var timestampText = timestamp?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;

            // A record with neither a unit nor a syslog identifier is labelled with the source ID.
            var source = FirstNonEmpty(unit, identifier, JournalId);
            var rendered = string.Create(
                CultureInfo.InvariantCulture,
                $"{timestampText} unit={source} priority={priority} {message}");

            return new LogLine(
                new LineRef(sourceId, lineNumber),
                rendered,
                timestamp,
                timestampText,
                MapPriority(priority));
        }
        catch (JsonException ex)
        {
            LogJournalLineSkipped(ex.Message);
            return null;
        }
    }

    private static string ReadStringField(JsonElement root, string name)
        => !root.TryGetProperty(name, out var field)
            ? string.Empty
            : field.ValueKind switch
            {
                JsonValueKind.String => field.GetString() ?? string.Empty,
                JsonValueKind.Number => field.GetRawText(),
                _ => string.Empty,
            };

    /// <summary>
    /// journald emits <c>__REALTIME_TIMESTAMP</c> as a decimal string of
    /// microseconds since the Unix epoch; returns <c>null</c> for missing
    /// or unparseable fields rather than throwing.
    /// </summary>
    private static DateTimeOffset? ParseRealtimeTimestamp(JsonElement root)
    {
        if (!root.TryGetProperty("__REALTIME_TIMESTAMP", out var field))
        {
            return null;
        }

        var raw = field.ValueKind switch
        {
            JsonValueKind.String => field.GetString(),
            JsonValueKind.Number => field.GetRawText(),
            _ => null,
        };

        // Ticks are 100 ns, so each microsecond is 10 ticks; for example 1700000000000000 µs
        // becomes 17000000000000000 ticks past the epoch. The input is parsed as a long, so a
        // value outside the long range gives null instead of a timestamp.
        return raw is not null && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var micros)
            ? DateTimeOffset.UnixEpoch.AddTicks(micros * TimeSpan.TicksPerMicrosecond)
            : null;
    }

    private static string FirstNonEmpty(string primary, string secondary, string fallback)
        => !string.IsNullOrEmpty(primary)
            ? primary
            : !string.IsNullOrEmpty(secondary)
                ? secondary
                : fallback;

    /// <summary>
    /// syslog priority (0–7, lower number ⇒ higher urgency) → severity:
    /// emerg/alert/crit ⇒ Critical, err ⇒ Error, warning ⇒ Warn,
    /// notice/info ⇒ Info, debug ⇒ Debug.
    /// </summary>
    internal static Severity? MapPriority(string priority)
        => int.TryParse(priority, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
            ? p switch
            {
                0 or 1 or 2 => Severity.Critical, // emerg, alert, crit
                3 => Severity.Error,              // err
                4 => Severity.Warn,               // warning
                5 or 6 => Severity.Info,          // notice, info
                7 => Severity.Debug,              // debug
                _ => null,
            }
            : null;

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning,
        Message = "journalctl could not be launched: {Reason}")]
    private partial void LogJournalLaunchFailed(string reason);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug,
        Message = "Skipped malformed journald line: {Reason}")]
    private partial void LogJournalLineSkipped(string reason);
}
