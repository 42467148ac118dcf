/*
 * Serializes a self-test summary to indented JSON and writes host environment facts as aligned
 * text lines, each to a path the caller gives. CaptureEnv collects OS, runtime, host names and a
 * CI flag into a SelfTestEnv that either writer can take. When a tokenization service and a policy
 * are both given, it swaps machine and user names for tokenized values or fixed redaction markers.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Garneno.Privacy;

namespace Garneno.App.SelfTesting;

/// <summary>
/// Writes the self-test artefacts (<c>summary.json</c>, <c>env.txt</c>) to a per-run
/// working directory.
/// </summary>
public static class SelfTestSummaryWriter
{
    /// <summary>
    /// Null properties are left out of the JSON entirely rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task WriteAsync(
        string path,
        SelfTestSummary summary,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(summary);
        string json = JsonSerializer.Serialize(summary, WriteOptions);
        // An existing file at the path is overwritten.
        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteEnvFileAsync(
        string path,
        SelfTestEnv env,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(env);
        var sb = new StringBuilder();
        sb.Append("OS:            ").AppendLine(env.Os);
        sb.Append("Runtime:       ").AppendLine(env.Runtime);
        sb.Append("Edition:       ").AppendLine(env.Edition);
        sb.Append("Version:       ").AppendLine(env.Version);
        sb.Append("MachineName:   ").AppendLine(env.MachineName);
        sb.Append("UserName:      ").AppendLine(env.UserName);
        // The bool prints as "True" or "False", whatever the current culture.
        sb.Append("CI:            ").AppendLine(env.Ci.ToString(CultureInfo.InvariantCulture));
        await File.WriteAllTextAsync(path, sb.ToString(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the scrubbed <see cref="SelfTestEnv"/> block for embedding in
    /// summary.json. Tokenizes the host identifiers through the supplied
    /// <see cref="ITokenizationService"/>. If the service or the policy isn't
    /// supplied (e.g. during unit tests), values pass through verbatim.
    /// </summary>
    public static SelfTestEnv CaptureEnv(
        string edition,
        string version,
        ITokenizationService? tokens,
        TokenizationPolicy? policy,
        TokenMap? sharedMap)
    {
        string os = RuntimeInformation.OSDescription;
        string runtime = RuntimeInformation.FrameworkDescription;
        string machine = Environment.MachineName;
        string user = Environment.UserName;
        // Only the exact lowercase value "true" counts, so CI=1 or CI=True gives false.
        bool ci = string.Equals(Environment.GetEnvironmentVariable("CI"), "true", StringComparison.Ordinal)
            || string.Equals(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"), "true", StringComparison.Ordinal);

        // If either the service or the policy is missing, the machine and user names are kept
        // verbatim.
        if (tokens is not null && policy is not null)
        {
            try
            {
                // Both names go through the same sharedMap, so their tokens share one mapping.
                machine = tokens.Tokenize(machine, policy, sharedMap).Content;
                user = tokens.Tokenize(user, policy, sharedMap).Content;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the exception's type name goes into the marker, and cancellation still
                // propagates.
                machine = string.Create(CultureInfo.InvariantCulture, $"[REDACTED-scrub-error: {ex.GetType().Name}]");
                user = "[REDACTED-scrub-error]";
            }

            // If tokenizing hands back the input unchanged, such as "BUILD01" returning "BUILD01",
            // the raw name would stay. This check replaces it with a fixed marker.
            if (string.Equals(machine, Environment.MachineName, StringComparison.Ordinal))
            {
                machine = "[REDACTED-MachineName]";
            }

            if (string.Equals(user, Environment.UserName, StringComparison.Ordinal))
            {
                user = "[REDACTED-UserName]";
            }
        }

        return new SelfTestEnv(os, runtime, edition, version, machine, user, ci);
    }
}
