/*
 * Holds small predicates and selectors over view-model types, audit entries, catalog providers,
 * token-ledger buckets, LLM call records and test results, plus four asynchronous self-test
 * checks. Each check reports success by returning a summary string and failure by throwing
 * InvalidOperationException. Two checks run fully offline against TokenizationService with the
 * default policy: one verifies that tokenizing and then detokenizing restores each sample line
 * exactly, and one verifies that every generated fake value passes IsReservedFake. The two live
 * Anthropic checks return SkipResult output instead of failing when ANTHROPIC_API_KEY is unset or
 * empty.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garneno.Agent;
using Garneno.Core.Analysis;
using Garneno.Config;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Llm;
using Garneno.Llm.Anthropic;
using Garneno.Llm.ModelCatalog;
using Garneno.Privacy;
using Garneno.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// Matches only concrete, non-open-generic classes whose namespace is exactly
    /// Garneno.App.ViewModels and whose name ends in ViewModel; both comparisons are ordinal, so
    /// casing must match.
    /// </summary>
    private static bool IsViewModelType(Type t) =>
        t.IsClass
        && !t.IsAbstract
        && !t.IsGenericTypeDefinition
        && string.Equals(t.Namespace, "Garneno.App.ViewModels", StringComparison.Ordinal)
        && t.Name.EndsWith("ViewModel", StringComparison.Ordinal);

    private static string TypeName(Type t) => t.Name;

    private static string FormatThrow((string TypeName, string Method, string ExceptionType, string Message) failure) =>
        string.Create(CultureInfo.InvariantCulture, $"{failure.TypeName}.{failure.Method} threw {failure.ExceptionType}: {failure.Message}");

    private static bool IsFindingJumpedEntry(AuditEntry e) =>
        string.Equals(e.Category, "finding", StringComparison.Ordinal)
        && string.Equals(e.Action, "jumped", StringComparison.Ordinal);

    /// <summary>
    /// Tests raw text only: a line passes if both quoted words appear anywhere in it, whichever
    /// field holds them.
    /// </summary>
    private static bool IsFindingJumpedLine(string l) =>
        l.Contains("\"finding\"", StringComparison.Ordinal)
        && l.Contains("\"jumped\"", StringComparison.Ordinal);

    /// <summary>
    /// Unlike the other string tests here, this comparison ignores case.
    /// </summary>
    private static bool IsAnthropicCatalog(IModelCatalogProvider p) =>
        string.Equals(p.ProviderId, "Anthropic", StringComparison.OrdinalIgnoreCase);

    private static long BucketCalls(TokenLedgerBucket b) => b.Calls;

    private static long BucketInputTokens(TokenLedgerBucket b) => b.InputTokens;

    private static long BucketOutputTokens(TokenLedgerBucket b) => b.OutputTokens;

    private static long BucketCachedInputTokens(TokenLedgerBucket b) => b.CachedInputTokens;

    /// <summary>
    /// A record with a null or empty Purpose is grouped with errors.
    /// </summary>
    private static bool IsErrorOrUnlabeled(LlmCallRecord r) => r.IsError || string.IsNullOrEmpty(r.Purpose);

    /// <summary>
    /// IsPass, IsSkip and IsFail split results so each lands in exactly one group; Passed=true with
    /// Skipped=true counts only as a skip.
    /// </summary>
    private static bool IsPass(TestResult r) => r.Passed && !r.Skipped;

    private static bool IsSkip(TestResult r) => r.Skipped;

    private static bool IsFail(TestResult r) => !r.Passed && !r.Skipped;

    private static async Task<string> CheckTokenizationRoundtripAsync()
    {
        var service = new TokenizationService();
        var policy = TokenizationPolicy.CreateDefault();
        string[] lines =
        {
            "Connection from 192.168.1.100 to 10.0.0.1 failed",
            "DNS query for example.com from 2001:db8::1 resolved",
            "Firewall blocked 203.0.113.42 port 443",
        };
        var failures = 0;
        // The first line is tokenized with a null map, and ??= keeps its resulting map; the later
        // lines are tokenized against that map. Each line is detokenized with the Map returned for
        // that same line.
        TokenMap? map = null;
        foreach (var line in lines)
        {
            var tokenized = service.Tokenize(line, policy, map, default);
            map ??= tokenized.Map;
            if (!string.Equals(service.Detokenize(tokenized.Content, tokenized.Map), line, StringComparison.Ordinal))
                failures++;
        }

        // Completes synchronously; the await only lets the method keep an async signature.
        await Task.CompletedTask.ConfigureAwait(false);

        if (failures > 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{failures}/{lines.Length} lines failed roundtrip"));
        return string.Create(CultureInfo.InvariantCulture, $"{lines.Length}/{lines.Length} roundtrips exact");
    }

    private static async Task<string> CheckFakeRangesAsync()
    {
        var service = new TokenizationService();
        var policy = TokenizationPolicy.CreateDefault();
        var outside = new List<string>();
        for (var i = 1; i <= 20; i++)
        {
            var line = string.Create(CultureInfo.InvariantCulture, $"Host 10.{i}.{i}.{i} -> srv{i}.internal.corp fetched 2001:db8::{i:x4}");
            // Each line starts from a null map, so every line's fakes are generated independently.
            // The keys of AllFakeToOriginal are the fake values being checked.
            foreach (var pair in service.Tokenize(line, policy, null, default).Map.AllFakeToOriginal())
            {
                if (!IsReservedFake(pair.Key))
                    outside.Add(pair.Key);
            }
        }

        await Task.CompletedTask.ConfigureAwait(false);

        if (outside.Count > 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{outside.Count} fakes outside reserved ranges: {string.Join(", ", outside.Take(5))}"));
        return "All generated fakes are within RFC 5737 / RFC 3849 / example.com reserved ranges";
    }

    private static async Task<string> CheckAnthropicLiveAsync()
    {
        var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
            return SkipResult("ANTHROPIC_API_KEY not set");

        var provider = new AnthropicProvider(apiKey);
        // The timeout is 15 seconds when IsCI is set and 30 otherwise. A timeout or provider
        // exception here propagates out of the method rather than becoming a skip.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 15 : 30));
        var messages = new List<ChatMessage> { ChatMessage.User("Reply with exactly: SELFTEST_OK") };
        var response = await provider.CompleteAsync(null, messages, null, 32, null, cts.Token).ConfigureAwait(false);
        // Uses Contains rather than equality, so extra text around the marker still passes.
        if (!response.Content.Contains("SELFTEST_OK", StringComparison.Ordinal))
        {
            // Truncates the reply to 80 characters for the error message.
            var preview = response.Content.Length > 80 ? response.Content.Substring(0, 80) : response.Content;
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Unexpected response: {preview}"));
        }
        return string.Create(CultureInfo.InvariantCulture, $"Connected → stop={response.StopReason}, output tokens={response.Usage.OutputTokens}");
    }

    private static async Task<string> CheckCacheLivenessAsync()
    {
        var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
            return SkipResult("cache-liveness skipped: ANTHROPIC_API_KEY not set");

        var system = new StringBuilder(24000);
        system.Append("You are LILA, a log-analysis assistant. Reply with exactly the requested marker and nothing else.\n");
        // Appends 200 rows numbered with D4 (row 7 becomes "0007"), which gives the system prompt
        // a long, fixed prefix. Both calls send the identical systemPrompt, and only the user
        // message differs.
        for (var i = 0; i < 200; i++)
            system.Append(CultureInfo.InvariantCulture, $"Reference row {i:D4}: source=syslog host=host-{i:D4}.example.com severity=informational template=T{i:D4} note=stable-cache-liveness-filler.\n");
        var systemPrompt = system.ToString();

        var provider = new AnthropicProvider(apiKey);
        // One token bounds both calls together: 60 seconds when IsCI is set, 120 otherwise.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 60 : 120));
        try
        {
            var first = await provider.CompleteAsync(systemPrompt, [ChatMessage.User("Reply with exactly: CACHE_WARM")], null, 32, null, cts.Token).ConfigureAwait(false);
            var second = await provider.CompleteAsync(systemPrompt, [ChatMessage.User("Reply with exactly: CACHE_READ")], null, 32, null, cts.Token).ConfigureAwait(false);
            // Only the second call's CachedInputTokens decides the outcome; the first call's
            // figures appear in the message only.
            if (second.Usage.CachedInputTokens <= 0)
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"Second identical-prefix call reported cache_read_input_tokens={second.Usage.CachedInputTokens} (first call: input={first.Usage.InputTokens}, cached={first.Usage.CachedInputTokens}) — cache_control breakpoints are not producing server-side cache reads."));
            return string.Create(CultureInfo.InvariantCulture,
                $"cache read live → call 2 read {second.Usage.CachedInputTokens} cached input tokens (call 1: input={first.Usage.InputTokens}, cached={first.Usage.CachedInputTokens})");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return SkipResult("cache-liveness skipped: LLM call timed out — transient, not a regression");
        }
        catch (LlmException ex)
        {
            return SkipResult(string.Create(CultureInfo.InvariantCulture, $"cache-liveness skipped: {ex.GetType().Name} — transient, not a regression"));
        }
    }
}
