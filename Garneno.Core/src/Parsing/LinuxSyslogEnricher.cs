/*
 * Builds a short Key=Value summary from a journal message for a small set of system services, or
 * returns null when nothing is recognized. Enrich lowercases the service name and routes the
 * message to one handler per service. Each handler tries its patterns in a fixed order and formats
 * the named groups of the first match with the invariant culture. The patterns are
 * source-generated with explicit capture, so only named groups are kept, and they use the
 * non-backtracking engine.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.Core.Parsing;

/// <summary>
/// Enrichment for well-known <c>journalctl -o json</c> system services.
/// Returns an extracted summary (e.g., user, IP, command).
/// </summary>
public static partial class LinuxSyslogEnricher
{
    /// <summary>
    /// Enriches a journal payload with structured context if the service is recognized.
    /// </summary>
    /// <param name="service">The short unit name of the service.</param>
    /// <param name="message">The formatted log message.</param>
    /// <returns>A summary string describing the log, or <c>null</c> if not enriched.</returns>
    public static string? Enrich(string service, string message)
    {
        // An empty service or message means no enrichment, so the handlers never see empty input.
        if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(message))
        {
            return null;
        }

        // The name is lowercased with the invariant culture, so "SSHD" and "Cron" still match; any
        // other service, such as "nginx", returns null.
        return service.ToLowerInvariant() switch
        {
            "sshd" => EnrichSshd(message),
            "sudo" => EnrichSudo(message),
            "kernel" => EnrichKernel(message),
            "systemd" => EnrichSystemd(message),
            "systemd-logind" => EnrichSystemdLogind(message),
            "cron" or "crond" => EnrichCron(message),
            _ => null
        };
    }

    private static string? EnrichSshd(string message)
    {
        // Accepted is tried before Failed and Disconnected; each pattern is anchored at the start
        // on a different word, so at most one can match a given message.
        var match = SshdAcceptedRegex().Match(message);
        if (match.Success)
        {
            var method = match.Groups["method"].Value;
            var user = match.Groups["user"].Value;
            var ip = match.Groups["ip"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"SSH Accepted Method={method} User={user} SourceIP={ip}");
        }

        match = SshdFailedRegex().Match(message);
        if (match.Success)
        {
            var method = match.Groups["method"].Value;
            var user = match.Groups["user"].Value;
            var ip = match.Groups["ip"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"SSH Failed Method={method} User={user} SourceIP={ip}");
        }

        match = SshdDisconnectedRegex().Match(message);
        if (match.Success)
        {
            var user = match.Groups["user"].Value;
            var ip = match.Groups["ip"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"SSH Disconnected User={user} SourceIP={ip}");
        }

        return null;
    }

    private static string? EnrichSudo(string message)
    {
        // "admin : TTY=pts/0 ; PWD=/home/admin ; USER=root ; COMMAND=/bin/ls -l" gives "SUDO
        // User=admin RunAs=root Command=/bin/ls -l", because the command takes the rest of the
        // line, spaces included.
        var match = SudoCommandRegex().Match(message);
        if (match.Success)
        {
            var user = match.Groups["user"].Value;
            var runas = match.Groups["runas"].Value;
            var command = match.Groups["command"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"SUDO User={user} RunAs={runas} Command={command}");
        }

        return null;
    }

    private static string? EnrichKernel(string message)
    {
        // The OOM pattern is checked before the module pattern, and neither is anchored, so the
        // text may appear anywhere in the message.
        var match = OomKillerRegex().Match(message);
        if (match.Success)
        {
            var process = match.Groups["process"].Value;
            // The PID stays as the matched digit text and is never parsed into a number.
            var pid = match.Groups["pid"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"OOM Kill Process={process} PID={pid}");
        }

        match = KernelModuleRegex().Match(message);
        if (match.Success)
        {
            var module = match.Groups["module"].Value;
            var action = match.Groups["action"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"Kernel Module Action={action} Module={module}");
        }

        return null;
    }

    private static string? EnrichSystemd(string message)
    {
        // The pattern is unanchored, and the unit must be one token ending in ".service", so
        // "Started foo.timer" gives null and "Failed to start x.service" gives State=Failed to
        // start.
        var match = SystemdUnitRegex().Match(message);
        if (match.Success)
        {
            var unit = match.Groups["unit"].Value;
            var state = match.Groups["state"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"Systemd Unit={unit} State={state}");
        }

        return null;
    }

    private static string? EnrichSystemdLogind(string message)
    {
        // "New session 3 of user admin" gives "Logind Session=3 User=admin Action=New".
        var match = SystemdLogindSessionRegex().Match(message);
        if (match.Success)
        {
            var user = match.Groups["user"].Value;
            var session = match.Groups["session"].Value;
            var action = match.Groups["action"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"Logind Session={session} User={user} Action={action}");
        }

        return null;
    }

    private static string? EnrichCron(string message)
    {
        // "(root) CMD (cd /tmp && ls)" gives "Cron User=root Command=cd /tmp && ls".
        var match = CronCommandRegex().Match(message);
        if (match.Success)
        {
            var user = match.Groups["user"].Value;
            var command = match.Groups["command"].Value;
            return string.Create(CultureInfo.InvariantCulture, $"Cron User={user} Command={command}");
        }

        return null;
    }

    /// <summary>
    /// A port number must be present but is not captured, and the ip group takes any token without
    /// spaces, so a host name matches too.
    /// </summary>
    [GeneratedRegex(
        @"^Accepted (?<method>\S+) for (?<user>\S+) from (?<ip>\S+) port \d+",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SshdAcceptedRegex();

    [GeneratedRegex(
        @"^Failed (?<method>\S+) for (?:invalid user \S+ from |(?<user>\S+) from )(?<ip>\S+) port \d+",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SshdFailedRegex();

    [GeneratedRegex(
        @"^Disconnected from (?:user (?<user>\S+) )?(?<ip>\S+) port \d+",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SshdDisconnectedRegex();

    /// <summary>
    /// Whitespace around ":" and ";" is optional, and TTY and PWD must be present but are
    /// discarded.
    /// </summary>
    [GeneratedRegex(
@"^(?<user>\S+)\s*:\s*TTY=\S+\s*;\s*PWD=\S+\s*;\s*USER=(?<runas>\S+)\s*;\s*COMMAND=(?<command>.+)$",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SudoCommandRegex();

    /// <summary>
    /// The process name runs up to the first ")", so a name that contains ")" is cut short.
    /// </summary>
    [GeneratedRegex(
        @"Out of memory: Kill process (?<pid>\d+) \((?<process>[^)]+)\)",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex OomKillerRegex();

    [GeneratedRegex(
        @"Module (?<module>\S+) (?<action>loaded|unloaded)",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex KernelModuleRegex();

    [GeneratedRegex(
        @"(?<state>Started|Stopped|Starting|Stopping|Failed to start|Reloading) (?<unit>\S+\.service)",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SystemdUnitRegex();

    [GeneratedRegex(
        @"(?<action>New|Removed) session (?<session>\S+) of user (?<user>\S+)",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex SystemdLogindSessionRegex();

    /// <summary>
    /// The user stops at the first ")"; the command runs to the last ")", so a subshell in it is
    /// kept whole.
    /// </summary>
    [GeneratedRegex(
@"^\((?<user>[^)]+)\) CMD \((?<command>.+)\)",
        RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant)]
    private static partial Regex CronCommandRegex();
}
