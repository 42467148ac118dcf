using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Garneno.App.Logging;
using Garneno.Privacy;
using Garneno.Privacy.Export;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Diagnostics;

/// <summary>
/// Builds the environment snapshot that the first log batch of every launch
/// carries. Identity values (<see cref="Environment.MachineName"/>,
/// <see cref="Environment.UserName"/>, <see cref="Environment.CommandLine"/>) route through
/// <see cref="ITokenizationService"/> so the reported tokens match the rest of the log
/// output. Paths that include the user's home directory (current working directory, the
/// app data folder) get a substitution pass so the visible prefix lands as the same token
/// the email path produces.
/// </summary>
internal static class DiagnosticBanner
{
    /// <summary>
    /// Builds the diagnostic banner lines. Identity values come through the tokenization
    /// service; path strings get an identity-substitution pass so the visible
    /// <c>C:\Users\&lt;real&gt;\…</c> prefix gets replaced by the same token the email
    /// flow produces.
    /// </summary>
    public static IReadOnlyList<string> Build(
        ITokenizationService? tokens,
        TokenizationPolicy? policy,
        TokenMap? sharedMap,
        string? logFolder)
    {
        // Capture real identity values up-front so the path substitution pass below
        // has something to compare against. Both null tokens (test convenience) and a
        // passthrough tokeniser leave the values untouched.
        bool tokenizerWired = tokens is not null && policy is not null;
        // Keep the unscrubbed values here. The substitution passes below need the real strings to
        // find, and machine and user get overwritten once the tokeniser runs.
        string realMachine = Environment.MachineName;
        string realUser = Environment.UserName;

        // Start with the raw values and let the tokeniser rewrite them when both inputs
        // are wired.
        string machine = realMachine;
        string user = realUser;
        string cmd = Environment.CommandLine;
        if (tokenizerWired)
        {
            machine = ScrubField(tokens!, policy!, sharedMap, machine, "[REDACTED-MachineName]");
            user = ScrubField(tokens!, policy!, sharedMap, user, "[REDACTED-UserName]");
            cmd = ScrubField(tokens!, policy!, sharedMap, cmd, "[REDACTED-CommandLine]");
            // Runs after ScrubField so the real user and machine names found inside the command
            // line (for example an executable under the home folder) become the same tokens
            // produced for the userName and machineName fields.
            cmd = SubstituteIdentity(cmd, realUser, user, realMachine, machine);
        }

        string? exe = TryGetBinaryPath();
        long availMem = SafeGetAvailableMemoryBytes();
        // Divides by 1024^3 in floating point and formats with the invariant culture, so
        // 8589934592 bytes prints as "8.0 GiB" whatever the user's locale. A failed memory query
        // yields 0 and prints "0.0 GiB".
        string availMemGib = string.Create(CultureInfo.InvariantCulture, $"{availMem / (1024.0 * 1024 * 1024):F1} GiB");

        string cwd = Environment.CurrentDirectory;
        // "(unknown)" and "(none)" are placeholders. They still go through substitution, which
        // leaves them unchanged because they hold no identity values.
        string binary = exe ?? "(unknown)";
        string appData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarnenoForVeeam");
        string localAppData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnenoForVeeam");
        string logfolder = logFolder ?? "(none)";

        // Paths carry the user's home folder as a literal prefix
        // (C:\Users\<real>\AppData\... and C:\Users\<real>\...). Without this
        // substitution the visible name shows up next to the tokenised email address,
        // which defeats the privacy posture. SubstituteIdentity is a no-op when the
        // tokeniser was wired to passthrough — bytes are unchanged.
        if (tokenizerWired)
        {
            cwd = SubstituteIdentity(cwd, realUser, user, realMachine, machine);
            binary = SubstituteIdentity(binary, realUser, user, realMachine, machine);
            appData = SubstituteIdentity(appData, realUser, user, realMachine, machine);
            localAppData = SubstituteIdentity(localAppData, realUser, user, realMachine, machine);
            logfolder = SubstituteIdentity(logfolder, realUser, user, realMachine, machine);
        }

        // The line order is fixed, and the BEGIN and END markers bracket the block. Anything that
        // parses the banner relies on each line being a single key=value pair.
        return
        [
            "DiagnosticBanner BEGIN",
            $"version={AppVersionInfo.Display}",
            $"informationalVersion={AppVersionInfo.InformationalVersion}",
            "edition=Garneno for Veeam",
            $"runtime={Sanitize(RuntimeInformation.FrameworkDescription)}",
            $"os={Sanitize(RuntimeInformation.OSDescription)}",
            $"osArch={RuntimeInformation.OSArchitecture}",
            $"processArch={RuntimeInformation.ProcessArchitecture}",
            $"pid={Environment.ProcessId.ToString(CultureInfo.InvariantCulture)}",
            $"cwd={Sanitize(cwd)}",
            $"binary={Sanitize(binary)}",
            $"commandLine={Sanitize(cmd)}",
            $"machineName={Sanitize(machine)}",
            $"userName={Sanitize(user)}",
            $"availMemBytes={availMem.ToString(CultureInfo.InvariantCulture)}",
            $"availMemGib={availMemGib}",
            $"cpuCount={Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)}",
            $"is64BitOs={Environment.Is64BitOperatingSystem.ToString(CultureInfo.InvariantCulture)}",
            $"is64BitProcess={Environment.Is64BitProcess.ToString(CultureInfo.InvariantCulture)}",
            $"locale={CultureInfo.CurrentCulture.Name}",
            $"timezone={TimeZoneInfo.Local.Id}",
            $"appData={Sanitize(appData)}",
            $"localAppData={Sanitize(localAppData)}",
            $"logFolder={Sanitize(logfolder)}",
            "DiagnosticBanner END",
        ];
    }

    /// <summary>
    /// Thin projection over <see cref="IdentityScrubber.SubstituteIdentity"/>.
    /// </summary>
    private static string SubstituteIdentity(
        string path,
        string realUser,
        string scrubbedUser,
        string realMachine,
        string scrubbedMachine)
        => IdentityScrubber.SubstituteIdentity(path, realUser, scrubbedUser, realMachine, scrubbedMachine, StringComparison.Ordinal);

    /// <summary>
    /// Emit the banner through the supplied <see cref="ILogger"/>
    /// and flush every <see cref="IFlushableLoggerProvider"/> registered on the service
    /// provider.
    /// </summary>
    public static void EmitAndFlush(
        ILogger logger,
        IServiceProvider services,
        ITokenizationService? tokens,
        TokenizationPolicy? policy,
        TokenMap? sharedMap,
        string? logFolder)
    {
        // Build is not run and nothing is logged unless both logger and services are present. The
        // tokeniser inputs stay optional.
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(services);
        foreach (var line in Build(tokens, policy, sharedMap, logFolder))
        {
            BannerLineLog.LogBannerLine(logger, line);
        }
        // Flushes after every banner line has been queued, so the snapshot reaches disk even if
        // the app exits soon after launch.
        FlushAllProviders(services);
    }

    /// <summary>
    /// Walk every <see cref="IFlushableLoggerProvider"/> in <paramref name="services"/>
    /// and flush it. Exceptions are swallowed (best-effort flush).
    /// </summary>
    public static void FlushAllProviders(IServiceProvider? services)
    {
        // Null is accepted so callers that have no container can still call this without a guard.
        if (services is null) return;
        try
        {
            // Resolving the providers can throw as well. The outer catch keeps a resolution
            // failure from escaping, and the inner catch lets one failing provider not stop the
            // remaining ones from flushing.
            foreach (var provider in services.GetServices<ILoggerProvider>())
            {
                if (provider is IFlushableLoggerProvider flushable)
                {
                    // OperationCanceledException is deliberately let through so cancellation still
                    // propagates. Every other failure is dropped because the flush is best-effort.
                    try { flushable.Flush(); }
                    catch (Exception e) when (e is not OperationCanceledException) { }
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    /// <summary>
    /// Route a raw field value through the tokeniser, with a fallback string for the
    /// redacted case.
    /// </summary>
    private static string ScrubField(
        ITokenizationService tokens,
        TokenizationPolicy policy,
        TokenMap? sharedMap,
        string raw,
        string redactedFallback)
        => IdentityScrubber.ScrubField(tokens, policy, sharedMap, raw, redactedFallback);

    private static string? TryGetBinaryPath()
    {
        try
        {
            // The Process object wraps an OS handle, so it is disposed. MainModule can throw when
            // module information is unavailable, and that path reports "(unknown)" rather than
            // failing the banner.
            using var process = Process.GetCurrentProcess();
            return process.MainModule?.FileName;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    private static long SafeGetAvailableMemoryBytes()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            return info.TotalAvailableMemoryBytes;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return 0L; }
    }

    /// <summary>
    /// Strips CR and LF so a value that contains a newline cannot split into extra log lines and
    /// break the BEGIN/END framing of the banner.
    /// </summary>
    private static string Sanitize(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ');
}
