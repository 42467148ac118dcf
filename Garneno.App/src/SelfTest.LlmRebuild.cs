using Garneno.Llm;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// Headless smoke checks for real user-facing flows that would
/// otherwise only get exercised by hand.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Headless smoke check for the rebuild paths. Proves, in
    /// order: (1) the shell's rebuild refresher and facade are one
    /// ReresolvingLlmProvider singleton — asserted at the type and
    /// instance level; (2) a key added to the ACTIVE provider's
    /// credential slot is accepted by the rebuilt chain and the
    /// configuration epoch advances; (3) removing the key degrades the
    /// FACADE THE SHELL ACTUALLY HOLDS to the no-key stub, and a real
    /// held-instance call then throws LlmNotConfiguredException;
    /// (4) restoring the key + rebuilding RE-ROUTES that same held
    /// instance back to the live provider, with the tool-aware
    /// decorator intact on the Anthropic chain; (5) switching the
    /// persisted provider to the other branch with an empty key slot
    /// re-routes the held facade to the no-key stub; (6) switching
    /// back recovers it. The key slot is derived from the persisted
    /// settings; a synthetic key is used when ANTHROPIC_API_KEY is
    /// unset or another provider is active, and the live round-trips
    /// only run with a real Anthropic key.
    /// Returns the summary line; throws on any failed leg.
    /// </summary>
    public static async Task<string> RunHeadlessAsync()
    {
        // The host is built the same way as production, so the identity and routing checks see the
        // real DI wiring rather than test doubles.
        using var host = BuildProductionHostForSelfTest();
        var facade = host.Services.GetRequiredService<ILLMProvider>();
        var refresher = host.Services.GetRequiredService<ILlmProviderRefresher>();
        var epoch = host.Services.GetRequiredService<ILlmConfigurationEpoch>();

        // (1) one shared instance: the shell's LLM UI must be holding
        // THIS facade, and its rebuilds must refresh THIS facade —
        // type identity and instance identity are both required, or a
        // shell-triggered rebuild targets a chain nobody holds.
        if (facade is not ReresolvingLlmProvider || !ReferenceEquals(facade, refresher))
            throw new InvalidOperationException(
                "ILLMProvider and ILlmProviderRefresher must resolve to the SAME " +
                "ReresolvingLlmProvider singleton — split instances would rebuild a " +
                "chain nobody holds (#786).");

        var credentials = host.Services.GetRequiredService<ICredentialStore>();
        var settingsStore = host.Services.GetRequiredService<ISettingsStore>();
        var settings = await settingsStore.LoadAsync().ConfigureAwait(false);
        // A missing or blank persisted provider type counts as Anthropic, which matches the branch
        // that liveKeyAvailable checks for.
        var providerType = string.IsNullOrWhiteSpace(settings.LlmProviderType)
            ? "Anthropic"
            : settings.LlmProviderType;
        var slot = Garneno.App.Services.LlmKeySlots.ForProvider(providerType);

        // Effective test key: a REAL environment key when present
        // for an Anthropic pass, otherwise a synthetic value with a
        // fresh nonce. The scoped slot is disposed in every exit path.
        var envKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        // A real environment key is only used when Anthropic is active. An Anthropic key placed in
        // another provider's slot would make a live call fail for the wrong reason.
        var liveKeyAvailable =
            !string.IsNullOrEmpty(envKey) &&
            string.Equals(providerType, "Anthropic", StringComparison.OrdinalIgnoreCase);
        // The GUID nonce makes the synthetic key differ on every run, so a cached chain built from
        // an old key can't pass by accident.
        var testKey = liveKeyAvailable
            ? envKey!
            : $"selftest-epoch-{Guid.NewGuid():N}";
        // The key scope stays open until the method returns, so steps (4) to (6) run with the test
        // key in place. Step (3) overlays a null key only inside its own block.
        using var testKeySlot = new ScopedCredentialSlot(credentials, slot, testKey);

        // (2) key present → rebuild → the chain must not be the no-key
        // stub, and the epoch must move forward.
        var epochBefore = epoch.Epoch;
        await refresher.InvalidateAndRebuildAsync().ConfigureAwait(false);
        var keyedChain = facade.ProviderName;

        // "no-api-key" is the ProviderName of the no-key stub; the later steps compare against it
        // with an ordinal match.
        if (string.Equals(keyedChain, "no-api-key", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "With a key present in the active provider's slot, the rebuilt chain must " +
                "not route to the no-key stub (#786).");
        // Epoch is read before the first rebuild, so step (2) needs at least one increment from
        // that rebuild alone.
        if (epoch.Epoch <= epochBefore)
            throw new InvalidOperationException(
                "InvalidateAndRebuildAsync must advance the configuration epoch monotonically (#786).");

        // Live round-trips use a real key and a real call. With the synthetic key, only the
        // routing checks run.
        var liveOutcome = liveKeyAvailable
            ? await SmokeHeldFacadeAsync(facade, "pre-swap").ConfigureAwait(false)
            : "live sub-legs skipped (no ANTHROPIC_API_KEY or non-Anthropic active provider)";

        // (3) remove the key → rebuild → the facade the shell HOLDS
        // (the same instance — not a rebuild-time result) must
        // degrade to the no-key stub.
        using (var noKeySlot = new ScopedCredentialSlot(credentials, slot, null))
        {
            await refresher.InvalidateAndRebuildAsync().ConfigureAwait(false);
            if (!string.Equals(facade.ProviderName, "no-api-key", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"Key removal + rebuild must degrade the HELD facade to the no-key stub; " +
                    $"it still routes to '{facade.ProviderName}' — the #786 stale-chain class.");

            // (3b) the acceptance gate, at the host seam: the held
            // facade must actually refuse with the typed last-resort
            // exception, not "succeed" against the stale chain.
            var refused = false;
            try
            {
                // A null second argument and a 16-token limit keep the call minimal. Only the
                // exception type matters here, and any completion counts as a failure.
                await facade.CompleteAsync(
                    LlmPurpose.Triage,
                    null,
                    new[] { ChatMessage.User("Reply with exactly: OK") },
                    maxTokens: 16).ConfigureAwait(false);
            }
            catch (LlmNotConfiguredException)
            {
                refused = true;
            }

            // Any exception other than LlmNotConfiguredException is not caught, so it fails the
            // whole run rather than counting as a refusal.
            if (!refused)
                throw new InvalidOperationException(
                    "A call on the degraded (key-removed) chain must throw " +
                    "LlmNotConfiguredException; it completed instead.");
        }

        // (4) key restored → rebuild → the HELD instance re-routes.
        await refresher.InvalidateAndRebuildAsync().ConfigureAwait(false);
        // Comparing against keyedChain, not a fixed name, lets one check serve whichever provider
        // was active at the start.
        if (!string.Equals(facade.ProviderName, keyedChain, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Key restore + rebuild must recover the held facade to '{keyedChain}'; " +
                $"it routes to '{facade.ProviderName}'.");

        // Tool-aware decorator survival — a gate on the Anthropic
        // chain (pinned on the held facade).
        if (string.Equals(keyedChain, "anthropic", StringComparison.Ordinal) &&
            (facade as IToolAwareLLMProvider)?.SupportsTools != true)
            throw new InvalidOperationException(
                "The recovered Anthropic chain lost tool-aware routing — the " +
                "#752/#753 decorator-cliff class.");

        // (5) per-provider key slots and the provider
        // switch: switching the persisted provider to the OTHER branch
        // with an empty key slot must re-route the held facade to the
        // no-key stub. The swap restores the prior provider type when
        // disposed.
        var otherProvider = string.Equals(providerType, "Gemini", StringComparison.OrdinalIgnoreCase)
            ? "Anthropic"
            : "Gemini";
        var otherSlot = Garneno.App.Services.LlmKeySlots.ForProvider(otherProvider);
        var providerIsolation =
            await ScopedProviderTypeSwap.CreateAsync(settingsStore, otherProvider).ConfigureAwait(false);
        // Disposal order matters: the inner credential scope closes first, then the persisted
        // provider type goes back. The rebuild in step (6) depends on both being restored, which
        // is why it sits after this block.
        await using (providerIsolation.ConfigureAwait(false))
        {
            // The other provider's slot is cleared for this scope only, so the "no-api-key" check
            // tests the provider switch and not a key left over from an earlier run; disposal at
            // the end of the block restores whatever the slot held before.
            using (var otherKeySlot = new ScopedCredentialSlot(credentials, otherSlot, null))
            {
                await refresher.InvalidateAndRebuildAsync().ConfigureAwait(false);
                if (!string.Equals(facade.ProviderName, "no-api-key", StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Switching the persisted provider to {otherProvider} (empty key slot) must " +
                        $"re-route the held facade to the no-key stub; it routes to " +
                        $"'{facade.ProviderName}' — per-provider key slots leaked (#787) " +
                        $"or the switch did not re-route (#796).");
            }
        }

        // (6) switch back → rebuild → the held instance (ONE shared
        // instance end to end) is alive again.
        await refresher.InvalidateAndRebuildAsync().ConfigureAwait(false);
        if (!string.Equals(facade.ProviderName, keyedChain, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Switching back must recover the held facade to '{keyedChain}'; " +
                $"it routes to '{facade.ProviderName}'.");
        // The second live call runs on the same held instance that was degraded and restored. It
        // proves the recovered chain really completes a request, not just that it reports the
        // right name.
        if (liveKeyAvailable)
            liveOutcome = await SmokeHeldFacadeAsync(facade, "post-recovery").ConfigureAwait(false);

        // The generation count is epoch.Epoch - epochBefore. The five InvalidateAndRebuildAsync
        // calls normally give a value of at least 5. It can be higher if the epoch moves
        // elsewhere, because the code only checks that it increases.
        return "one held facade re-routed across " +
               $"{epoch.Epoch - epochBefore} config generations without restart: " +
               $"{keyedChain} → no-api-key → {keyedChain} → {otherProvider}:no-api-key → " +
               $"{keyedChain}; {liveOutcome}";
    }
}
