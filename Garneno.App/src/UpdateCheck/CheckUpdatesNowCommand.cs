using Microsoft.Extensions.DependencyInjection;
using NordeRix.Argus;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// Garneno's <c>check-updates-now</c> CLI dispatch. Wires the
/// real <see cref="UpdateCheckService"/> +
/// <see cref="UpdateCheckConfig"/> the host built into Argus's
/// shared CLI runner.
/// </summary>
internal static class CheckUpdatesNowCommand
{
    /// <summary>
    /// Drive one CLI-triggered check. The shared body lives in
    /// Argus's <c>CliRunner</c>; this method just resolves the
    /// per-host dependencies and points it at our
    /// <c>Console.Out</c> / <c>Console.Error</c>.
    /// </summary>
    public static async Task<int> RunAsync(
        IServiceProvider services,
        CancellationToken ct = default)
    {
        // Fail fast on a missing container before anything is resolved or written to the console.
        ArgumentNullException.ThrowIfNull(services);
        // Both resolutions throw when the host never called AddGarnenoUpdateCheck, so a miswired
        // CLI fails loudly instead of skipping the check.
        var service = services.GetRequiredService<UpdateCheckService>();
        var config = services.GetRequiredService<UpdateCheckConfig>();
        // The exit code comes straight from the shared runner, so the CLI's process status follows
        // Argus's rules.
        return await NordeRix.Argus.CliRunner.RunCheckUpdatesNowAsync(
            service,
            config,
            Console.Out,
            Console.Error,
            ct).ConfigureAwait(false);
    }
}
