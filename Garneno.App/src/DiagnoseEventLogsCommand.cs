/*
 * Prints an event-log diagnosis. On Windows it discovers channels through the registered source
 * under a 60-second timeout while echoing progress, then prints a fixed-width row per channel and
 * a totals line. On other platforms it prints a notice and returns 0 without resolving any
 * service.
 */
using System.Diagnostics;
using Garneno.Core.EventLogs;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// `Garneno --diagnose-eventlogs` — enumerates every event-source channel and prints the
/// access column, so an operator can read the per-source reality directly off the console.
/// </summary>
internal static class DiagnoseEventLogsCommand
{
    public static async Task<int> RunAsync(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        Console.WriteLine("=== Garneno --diagnose-eventlogs ===");
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("Windows-only — OS event-log channel discovery is not available on this platform.");
            return 0;
        }

        var source = services.GetRequiredService<IEventLogSource>();
        // A report naming a current channel prints a probing line. A report with no current
        // channel and zero completed prints the planning line. Any other report prints nothing.
        var progress = new Progress<EventSourceDiscoveryProgress>(p =>
        {
            if (p.Current is not null)
                Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"  probing ({p.Completed}/{p.Total}): {p.Current}"));
            else if (p.Completed == 0)
                Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"  enumerating… (planning {p.Total} probe(s))"));
        });

        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(60));
        // The stopwatch brackets only the discovery call, so the totals line reports discovery
        // time and excludes printing.
        var sw = Stopwatch.StartNew();
        var descriptors = await source.DiscoverAsync(progress, cts.Token).ConfigureAwait(false);
        sw.Stop();

        Console.WriteLine();
        Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{"channel", -60} {"access", -13} {"elev", -5} {"approxRecords", 13}  reason"));
        Console.WriteLine(new string('-', 110));
        int granted = 0, denied = 0, timedOut = 0;
        foreach (var d in descriptors)
        {
            if (d.Access == AccessState.Permissible) granted++;
            else if (d.Access == AccessState.Denied)
            {
                denied++;
                // Timed-out probes are counted only among denied ones, recognised by the ordinal
                // substring "timed out" in the reason. A null reason counts as not timed out.
                if (d.AccessReason?.Contains("timed out", StringComparison.Ordinal) == true)
                    timedOut++;
            }
            // A null record count prints as "?". Otherwise it uses invariant thousands separators,
            // so 12345 shows as "12,345".
            var count = d.ApproxRecordCount is { } n
                ? n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                : "?";
            var reason = d.AccessReason ?? string.Empty;
            Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Truncate(d.Id, 60),-60} {d.Access,-13} {(d.RequiresElevation ? "yes" : "no"),-5} {count,13}  {reason}"));
        }

        Console.WriteLine();
        Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"TOTALS: probed {descriptors.Count}, readable {granted}, denied {denied} (of which timed-out {timedOut}), elapsed {sw.ElapsedMilliseconds}ms"));
        return 0;
    }

    /// <summary>
    /// An id longer than max keeps max-1 characters plus an ellipsis, so the column stays max wide.
    /// For example, a 65-character id becomes 59 characters plus "…".
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value[..(max - 1)]}…");
}
