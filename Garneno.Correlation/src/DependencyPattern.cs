/*
 * Pairs a trigger regex with an effect regex, a base confidence and a rationale, and holds a fixed
 * catalog of seven such pairs. All patterns share one set of options and one match timeout, and
 * the catalog is built once when the static class is first used.
 */
using System.Text.RegularExpressions;

namespace Garneno.Correlation;

/// <summary>A causal pattern: if trigger precedes effect within a window, we have a candidate link.</summary>
public sealed record DependencyPattern(
    Regex TriggerRegex,
    Regex EffectRegex,
    float BaseConfidence,
    string Rationale);

/// <summary>Built-in causal pattern catalog for common log cause→effect chains.</summary>
public static class DependencyPatterns
{
    /// <summary>
    /// ExplicitCapture keeps groups such as (full|space|quota) from capturing. CultureInvariant
    /// makes case-insensitive matching the same under any current culture.
    /// </summary>
    private const RegexOptions Opts =
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture |
        RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// A match that runs longer than one second throws RegexMatchTimeoutException. This bounds
    /// backtracking in the many .* alternatives when lines are long.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The patterns are unanchored, so they match anywhere in the text. An unescaped '.' matches
    /// any single character, so "out.of.memory" matches both "out of memory" and "out-of-memory".
    /// "cpu usage 9" matches "cpu usage 95" as a prefix. Base confidences range from 0.60 to 0.72.
    /// </summary>
    public static IReadOnlyList<DependencyPattern> All { get; } =
    [
        new(
            new Regex("auth.*fail|authentication failure|invalid.*cred|login.*fail|bad password", Opts, Timeout),
            new Regex("access denied|permission denied|connection refused|unauthorized", Opts, Timeout),
            0.70f, "authentication failure precedes access denial"),

        new(
            new Regex("disk.*(full|space|quota)|no space left|filesystem.*full", Opts, Timeout),
            new Regex("out.of.memory|oom.killer|killed.*process|cannot allocate", Opts, Timeout),
            0.65f, "disk pressure precedes OOM-killer activity"),

        new(
            new Regex("certificate.*(expired|invalid|untrusted|revoked)|ssl.*error|tls.*error", Opts, Timeout),
            new Regex("handshake.*fail|ssl.*handshake|tls.*handshake|connect.*fail", Opts, Timeout),
            0.72f, "TLS certificate issue precedes handshake failure"),

        new(
            new Regex("network.*unreachable|no route to host|link.*down|interface.*down", Opts, Timeout),
            new Regex("connection timed out|connect.*timeout|request.*timeout|unreachable", Opts, Timeout),
            0.68f, "network unreachability precedes service timeouts"),

        new(
            new Regex("high cpu|cpu usage 9|cpu usage 10|cpu 100|load average [5-9]|resource.*exhaust|throttl", Opts, Timeout),
            new Regex("segmentation fault|core dumped|process.*crash|aborted", Opts, Timeout),
            0.60f, "resource saturation precedes process crashes"),

        new(
            new Regex("config.*error|invalid.*config|parse.*error|syntax.*error", Opts, Timeout),
            new Regex("start.*fail|failed to start|startup.*error|service.*exit", Opts, Timeout),
            0.63f, "configuration error precedes service startup failure"),

        new(
            new Regex("db.*connect.*fail|database.*unavailable|pool.*exhaust|deadlock", Opts, Timeout),
            new Regex("query.*fail|transaction.*fail|internal.*error|exception", Opts, Timeout),
            0.66f, "database connection failure precedes application errors"),
    ];
}
