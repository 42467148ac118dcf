using System.Globalization;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Models;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// Live smoke of the production <b>chat / generation</b> stack against real Anthropic. A fresh
    /// production host is built, the harness key is seeded into its credential store for the
    /// duration of the phase, the live model list is enumerated through the container's Anthropic
    /// <see cref="IModelCatalogProvider"/> and ingested into the container's registry, the default
    /// chat route is checked against that registry, and one tiny completion is sent for each
    /// curated purpose. The container's session token ledger is then reconciled against the usage
    /// the provider reported.
    ///
    /// <para>Skip contract: <c>ANTHROPIC_API_KEY</c> unset → <c>SKIP</c>. An active provider other
    /// than Anthropic → <c>SKIP</c>. Enumeration or completion timeouts and other transient
    /// <see cref="LlmException"/>s → <c>SKIP</c>. An authentication failure on enumeration, or
    /// exhausted credits on a completion, fails the phase.</para>
    /// </summary>
    public static async Task<string> RunAnthropicLiveSmokeAsync()
    {
        string? key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(key))
            return SkipResult("ANTHROPIC_API_KEY not set");

        // Disposal runs in reverse order, so the key seed declared below is removed before the
        // host is torn down.
        using var host = BuildProductionHostForSelfTest();
        var settings = await host.Services.GetRequiredService<ISettingsStore>().LoadAsync().ConfigureAwait(false);
        // An unset provider type is treated as Anthropic. Only an explicit other provider causes a
        // skip.
        string active = string.IsNullOrWhiteSpace(settings.LlmProviderType) ? "Anthropic" : settings.LlmProviderType;
        if (!string.Equals(active, "Anthropic", StringComparison.OrdinalIgnoreCase))
            return SkipResult(string.Create(CultureInfo.InvariantCulture, $"active provider is {active}; the billing proof routes the Anthropic key"));

        // The harness key is seeded into THIS container's credential store for the phase only.
        using var keySeed = new ScopedAnthropicKeySeed(host.Services.GetRequiredService<ICredentialStore>(), key);

        // The billing leg: every purpose-routed completion the smoke bills must land in the
        // SAME session ledger the UI reads. The fresh container's ledger starts empty, so its
        // totals are exactly what this phase billed.
        var ledger = host.Services.GetRequiredService<Garneno.Core.Diagnostics.ITokenLedger>();
        // A fresh container's ledger must hold no calls, so everything it holds afterwards was
        // billed by this phase. Any prior call would break the exact equality checks below.
        if (ledger.Totals.Calls != 0)
            throw new InvalidOperationException("The fresh container's session token ledger must start empty — something recorded a call before the phase ran.");
        var anthropic = host.Services.GetServices<Garneno.Llm.ModelCatalog.IModelCatalogProvider>()
            .FirstOrDefault(p => string.Equals(p.ProviderId, "Anthropic", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The Anthropic IModelCatalogProvider adapter is missing from the production graph — the #408/#440 empty-IEnumerable trap.");

        // The smoke's own egress bound: the whole phase runs under a CI-safe hard cap.
        int smokeSeconds = IsCI ? 180 : 300;
        // One token covers enumeration and all three completions, so the cap bounds the whole
        // phase, not each call.
        using var smokeCts = new CancellationTokenSource(TimeSpan.FromSeconds(smokeSeconds));

        IReadOnlyList<ModelEntry> enumerated;
        try
        {
            enumerated = await anthropic.ListModelsAsync(key, smokeCts.Token).ConfigureAwait(false);
        }
        catch (LlmAuthException)
        {
            // An authentication failure means the key is broken, not that the call was unlucky, so
            // it fails instead of skipping. It must be caught before the LlmException catch below.
            throw new InvalidOperationException("The harness key failed /v1/models authentication — a broken key, never transient (#787).");
        }
        catch (OperationCanceledException)
        {
            return SkipResult("model enumeration timed out — transient, not a regression");
        }
        catch (LlmException ex)
        {
            return SkipResult(string.Create(CultureInfo.InvariantCulture, $"model enumeration did not complete ({ex.GetType().Name}) — transient, not a regression"));
        }

        // An authenticated key that lists no models points at the enumeration path, not the
        // account.
        if (enumerated.Count == 0)
            throw new InvalidOperationException("Live /v1/models returned zero models on an authenticated key — the enumeration path is broken.");

        var registry = host.Services.GetRequiredService<IModelRegistry>();
        // Ingestion must come before route resolution. The route check below reads the registry
        // that this call populates.
        registry.IngestEnumeration("Anthropic", enumerated);

        // The provider is resolved off THIS host's container, so routing reads the same registry
        // the enumeration just populated and bills into the same ledger.
        var provider = host.Services.GetRequiredService<ILLMProvider>();

        // The default chat route must resolve to a row in the merged registry.
        string routed = provider.ResolveModelForPurpose(LlmPurpose.ChatAgent);
        if (string.IsNullOrWhiteSpace(routed))
            throw new InvalidOperationException("ResolveModelForPurpose(ChatAgent) returned an empty route on a configured chain.");
        // The route must name a row that exists in the merged registry. A non-empty name alone is
        // not enough.
        if (registry.Find("Anthropic", routed) is null)
            throw new InvalidOperationException(
                "The default purpose route '" + routed + "' resolves to no row in the merged registry " +
                "(curated ∪ live enumeration) — enumeration → registry → route is broken (#793).");

        var curatedPurposes = new[]
        {
            LlmPurpose.ChatAgent,
            LlmPurpose.ProfileGeneration,
            LlmPurpose.TicketWorkflow,
        };

        // These running sums hold only what the provider reported. They are compared against the
        // ledger after the loop, so they must be updated only on success. For example, inputs of
        // 12, 12 and 13 must show up as 37 in the ledger.
        long inTok = 0, outTok = 0, cachedTok = 0;
        foreach (var purpose in curatedPurposes)
        {
            try
            {
                var resp = await provider.CompleteAsync(purpose, system: null,
                    new[] { ChatMessage.User("Reply with exactly: OK") },
                    maxTokens: 16, ct: smokeCts.Token).ConfigureAwait(false);
                // A completion that succeeds but reports no output tokens means usage is not being
                // carried through. The 16-token cap keeps each billed call tiny.
                if (resp.Usage.OutputTokens <= 0)
                    throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"The {purpose} completion reported zero output tokens — the usage plumbing is broken."));
                inTok += resp.Usage.InputTokens; outTok += resp.Usage.OutputTokens; cachedTok += resp.Usage.CachedInputTokens;
            }
            catch (LlmCreditsExhaustedException)
            {
                // An exhausted-credits error fails the phase instead of skipping. The key passed
                // enumeration, so a failed purchase is the failure this phase is meant to catch.
                // This catch must stay above the LlmException catch, because C# rejects a
                // derived-type catch placed after its base.
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"The {purpose} completion failed with credits exhausted: the key passes /v1/models but cannot buy a completion — the exact 'out of cash' class this phase exists to catch (#792/#799)."));
            }
            catch (OperationCanceledException)
            {
                // A timeout can also mean the shared phase cap expired partway through the loop.
                // Returning here skips the reconciliation, which would otherwise see fewer calls
                // than purposes.
                return SkipResult(string.Create(CultureInfo.InvariantCulture, $"the {purpose} completion timed out — transient, not a regression"));
            }
            catch (LlmException ex)
            {
                return SkipResult(string.Create(CultureInfo.InvariantCulture, $"the {purpose} completion did not complete ({ex.GetType().Name}) — transient, not a regression"));
            }
        }

        // Reconcile the ledger against what the smoke itself observed: the session totals AND the
        // per-purpose buckets must equal the calls and tokens the provider reported.
        var totals = ledger.Totals;
        var buckets = ledger.SnapshotBuckets();
        // Exactly one call per curated purpose with no errors. With three purposes, the ledger
        // must show 3 calls / 0 errors.
        if (totals.Calls != curatedPurposes.Length || totals.Errors != 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Ledger totals must show {curatedPurposes.Length} calls / 0 errors; got {totals.Calls} calls / {totals.Errors} errors — calls are leaking past the recorder seam (#780)."));
        long bucketCallSum = buckets.Sum(b => b.Calls);
        long bucketInSum = buckets.Sum(b => b.InputTokens);
        long bucketOutSum = buckets.Sum(b => b.OutputTokens);
        long bucketCachedSum = buckets.Sum(b => b.CachedInputTokens);
        // The buckets partition the totals. For example, three buckets of one call each must sum
        // to the session's 3 calls, and every token column must match the same way.
        if (bucketCallSum != totals.Calls || bucketInSum != totals.InputTokens || bucketOutSum != totals.OutputTokens || bucketCachedSum != totals.CachedInputTokens)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Per-purpose buckets do not reconcile to session totals (calls {bucketCallSum}/{totals.Calls}, in {bucketInSum}/{totals.InputTokens}, out {bucketOutSum}/{totals.OutputTokens}, cached {bucketCachedSum}/{totals.CachedInputTokens}) — the sum of the parts must equal the whole (#780/#799)."));
        if (totals.InputTokens != inTok || totals.OutputTokens != outTok || totals.CachedInputTokens != cachedTok)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Ledger totals diverge from the provider-reported usage (in {totals.InputTokens}/{inTok}, out {totals.OutputTokens}/{outTok}, cached {totals.CachedInputTokens}/{cachedTok}) — what the provider billed is not what the ledger holds (#780)."));
        foreach (var purpose in curatedPurposes)
        {
            string purposeName = purpose.ToString();
            // Buckets are matched by the enum member's name with an ordinal comparison, so a
            // bucket labelled any other way counts as missing.
            var forPurpose = buckets.Where(b => string.Equals(b.Purpose, purposeName, StringComparison.Ordinal)).ToList();
            // Two buckets for one purpose, or one bucket holding two calls, both mean attribution
            // split or doubled a call.
            if (forPurpose.Count != 1 || forPurpose[0].Calls != 1)
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Expected exactly one ledger bucket with one call for purpose {purposeName}; found {forPurpose.Count} bucket(s) totalling {forPurpose.Sum(b => b.Calls)} call(s) — purpose attribution broke (#780)."));
            var bucket = forPurpose[0];
            if (bucket.Errors != 0 || bucket.OutputTokens <= 0)
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"The {purposeName} bucket must hold a clean billed call; got errors={bucket.Errors}, out={bucket.OutputTokens}."));
            // Every purpose's bucket must carry the server-reported wire id, never a
            // display id or "(unknown)".
            if (string.IsNullOrEmpty(bucket.ResolvedModel)
                || string.Equals(bucket.ResolvedModel, "(unknown)", StringComparison.Ordinal)
                || bucket.ResolvedModel.Contains('[', StringComparison.Ordinal))
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"The {purposeName} bucket carries resolved model '{bucket.ResolvedModel}' — the server-reported wire id must be present and never a display id (#784)."));
        }
        // The recent-calls ring holds all purpose-attributed calls, clean.
        var recent = ledger.SnapshotRecentCalls();
        // The ring must hold exactly the phase's calls. Each must be error-free and carry a
        // purpose.
        if (recent.Count != curatedPurposes.Length
            || recent.Any(r => r.IsError || string.IsNullOrEmpty(r.Purpose)))
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"The recent-calls ring must hold all {curatedPurposes.Length} purpose-attributed calls; got {recent.Count} record(s)."));
        // This message is returned only after every check has passed. Its counts are the values
        // that were just verified.
        return string.Create(CultureInfo.InvariantCulture, $"{enumerated.Count} live models → registry; default route {routed} registry-resolved; {curatedPurposes.Length} purpose-routed completions billed; ledger {totals.Calls} calls, {totals.InputTokens} in / {totals.OutputTokens} out / {totals.CachedInputTokens} cached — per-purpose buckets reconcile exactly to the session total");
    }
}
