/*
 * Records settings changes to the audit log and loads a provider's cached model list into the view
 * model. AppendSettingsAuditAsync compares a before and after AppSettings snapshot. It first emits
 * one privacy-policy transition per sensitive category through EmitPrivacyPolicyChangeAsync, then
 * collects every changed setting as text and appends a single summary AuditEntry through
 * _auditLog. LoadCachedModelsAsync reads _modelCatalogCache for one provider, passes any models to
 * ApplyModels and sets ModelRefreshStatus to show how old they are. Every await uses
 * ConfigureAwait(true), so the code after it resumes on the context that started the call.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Core.Audit;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

public sealed partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Records the privacy-policy transitions and one summary audit row
    /// listing every changed setting. Audit failures are logged and
    /// swallowed; cancellation propagates.
    /// </summary>
    private async Task AppendSettingsAuditAsync(AppSettings before, AppSettings after, CancellationToken ct)
    {
        // Produces lowercase "true"/"false" rather than bool.ToString's "True"/"False", so flag
        // values in the audit row have one fixed spelling.
        static string Flag(bool value) => value ? "true" : "false";

        try
        {
            // The emissions run one after another. If any of them throws, the remaining emissions
            // and the summary row are skipped, because the single catch below wraps all of them.
            await EmitPrivacyPolicyChangeAsync("ipv4", before.Ipv4Action, after.Ipv4Action, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("ipv6", before.Ipv6Action, after.Ipv6Action, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("fqdn", before.FqdnAction, after.FqdnAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("api_key", before.ApiKeyAction, after.ApiKeyAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("jwt", before.JwtAction, after.JwtAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("connection_string", before.ConnectionStringAction, after.ConnectionStringAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("private_key_block", before.PrivateKeyBlockAction, after.PrivateKeyBlockAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("mac_address", before.MacAddressAction, after.MacAddressAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("url_credentials", before.UrlCredentialsAction, after.UrlCredentialsAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("iban", before.IbanAction, after.IbanAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("crypto_wallet", before.CryptoWalletAction, after.CryptoWalletAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("windows_sid", before.WindowsSidAction, after.WindowsSidAction, ct).ConfigureAwait(true);
            await EmitPrivacyPolicyChangeAsync("username", before.UsernameAction, after.UsernameAction, ct).ConfigureAwait(true);
            // The bool is mapped to "Allowed"/"Blocked" so this setting goes through the same
            // string-based transition call as the action settings above.
            await EmitPrivacyPolicyChangeAsync(
                "image_attachments",
                before.ImageAttachmentsEnabled ? "Allowed" : "Blocked",
                after.ImageAttachmentsEnabled ? "Allowed" : "Blocked",
                ct).ConfigureAwait(true);

            // The keys are fixed snake_case names. The Count of this dictionary decides whether a
            // summary row is written at all, and it also supplies the number in that row's text.
            var changes = new Dictionary<string, string>(StringComparer.Ordinal);
            AddIfChanged(changes, "theme", before.Theme, after.Theme);
            AddIfChanged(changes, "llm_model", before.LlmModel, after.LlmModel);
            AddIfChanged(changes, "llm_provider_type", before.LlmProviderType, after.LlmProviderType);
            AddIfChanged(changes, "memory_tier", before.MemoryTier, after.MemoryTier);
            AddIfChanged(changes, "memory_budget_mode", before.MemoryBudgetMode, after.MemoryBudgetMode);
            AddIfChanged(changes, "diagnostics_capture_enabled", Flag(before.DiagnosticsCaptureEnabled), Flag(after.DiagnosticsCaptureEnabled));
            AddIfChanged(changes, "diagnostics_buffer_profile", before.DiagnosticsBufferProfile, after.DiagnosticsBufferProfile);
            // Numbers are formatted with the invariant culture, so the logged text does not change
            // with the user's locale, for example in digit grouping or decimal separators.
            AddIfChanged(changes, "audit_retention_sessions",
                before.AuditRetentionSessions.ToString(CultureInfo.InvariantCulture),
                after.AuditRetentionSessions.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "diagnostics_temp_file_logging", Flag(before.DiagnosticsTempFileLoggingEnabled), Flag(after.DiagnosticsTempFileLoggingEnabled));
            AddIfChanged(changes, "session_recovery_enabled", Flag(before.SessionRecoveryEnabled), Flag(after.SessionRecoveryEnabled));
            AddIfChanged(changes, "session_recovery_keep_count",
                before.SessionRecoveryKeepCount.ToString(CultureInfo.InvariantCulture),
                after.SessionRecoveryKeepCount.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "memory_budget_percent",
                before.MemoryBudgetPercent.ToString(CultureInfo.InvariantCulture),
                after.MemoryBudgetPercent.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "memory_budget_absolute_gb",
                before.MemoryBudgetAbsoluteGb.ToString(CultureInfo.InvariantCulture),
                after.MemoryBudgetAbsoluteGb.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "memory_reserve_floor_gib",
                before.MemoryReserveFloorGib.ToString(CultureInfo.InvariantCulture),
                after.MemoryReserveFloorGib.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "best_effort_text_admission_cap_mib",
                before.BestEffortTextAdmissionCapMib.ToString(CultureInfo.InvariantCulture),
                after.BestEffortTextAdmissionCapMib.ToString(CultureInfo.InvariantCulture));
            AddIfChanged(changes, "extended_thinking", Flag(before.ExtendedThinkingEnabled), Flag(after.ExtendedThinkingEnabled));
            AddIfChanged(changes, "max_output_tokens",
                before.MaxOutputTokens.ToString(CultureInfo.InvariantCulture),
                after.MaxOutputTokens.ToString(CultureInfo.InvariantCulture));
            // This flag comes from the nested UpdateCheck object rather than directly from
            // AppSettings.
            AddIfChanged(changes, "check_for_updates", Flag(before.UpdateCheck.CheckForUpdatesEnabled), Flag(after.UpdateCheck.CheckForUpdatesEnabled));
            AddIfChanged(changes, "default_export_format", before.DefaultExportFormat, after.DefaultExportFormat);
            AddIfChanged(changes, "web_search_provider", before.WebSearchProvider, after.WebSearchProvider);

            // The custom template itself is never written to the audit row;
            // only the fact that it changed.
            var templateChanged = !string.Equals(before.WebSearchCustomTemplate, after.WebSearchCustomTemplate, StringComparison.Ordinal);
            // The before value is fixed at "false" and the after value is the comparison result.
            // An unchanged template gives "false" vs "false", which adds nothing. An edited
            // template gives "false" vs "true", which records only that it changed.
            AddIfChanged(changes, "web_search_custom_template_changed", "false", Flag(templateChanged));

            // The same action settings that were emitted as separate transitions above are also
            // listed here, so the summary row is complete by itself.
            AddIfChanged(changes, "ipv4_action", before.Ipv4Action, after.Ipv4Action);
            AddIfChanged(changes, "ipv6_action", before.Ipv6Action, after.Ipv6Action);
            AddIfChanged(changes, "fqdn_action", before.FqdnAction, after.FqdnAction);
            AddIfChanged(changes, "api_key_action", before.ApiKeyAction, after.ApiKeyAction);
            AddIfChanged(changes, "jwt_action", before.JwtAction, after.JwtAction);
            AddIfChanged(changes, "connection_string_action", before.ConnectionStringAction, after.ConnectionStringAction);
            AddIfChanged(changes, "private_key_block_action", before.PrivateKeyBlockAction, after.PrivateKeyBlockAction);
            AddIfChanged(changes, "mac_address_action", before.MacAddressAction, after.MacAddressAction);
            AddIfChanged(changes, "url_credentials_action", before.UrlCredentialsAction, after.UrlCredentialsAction);
            AddIfChanged(changes, "iban_action", before.IbanAction, after.IbanAction);
            AddIfChanged(changes, "crypto_wallet_action", before.CryptoWalletAction, after.CryptoWalletAction);
            AddIfChanged(changes, "windows_sid_action", before.WindowsSidAction, after.WindowsSidAction);
            AddIfChanged(changes, "username_action", before.UsernameAction, after.UsernameAction);
            AddIfChanged(changes, "image_attachments_enabled", Flag(before.ImageAttachmentsEnabled), Flag(after.ImageAttachmentsEnabled));

            // When nothing differs, no summary row is written. Any privacy transitions above have
            // already been awaited by this point.
            if (changes.Count == 0)
            {
                return;
            }

            // The entry is timestamped in UTC and carries the changes dictionary as its details.
            // For example, three changed settings give the text "3 setting(s) changed".
            var entry = new AuditEntry(
                DateTimeOffset.UtcNow,
                "settings",
                "changed",
                string.Create(CultureInfo.InvariantCulture, $"{changes.Count} setting(s) changed"),
                changes);
            // Cancellation raised here is not caught by the filter below, so it reaches the
            // caller.
            await _auditLog.AppendAsync(entry, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // After logging, the method returns normally, so a failed audit does not stop the
            // caller from continuing.
            LogSettingsAuditFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Applies the cached model list for a provider, if any, and reports
    /// its age in the refresh status.
    /// </summary>
    private async Task LoadCachedModelsAsync(string providerId, CancellationToken cancellationToken)
    {
        // A null result from the cache is handled by the null-conditional check below.
        var cached = await _modelCatalogCache.GetAsync(providerId, cancellationToken).ConfigureAwait(true);
        // When cached is null, `cached?.Models.Count` is null, and comparing null with 0 is false.
        // So a missing cache entry and an empty list both leave the models and the status
        // untouched.
        if (cached?.Models.Count > 0)
        {
            ApplyModels(cached.Models);
            // The age is measured from when the list was fetched to the current UTC time.
            var age = DateTimeOffset.UtcNow - cached.FetchedUtc;
            // Under one hour the age is shown in whole minutes, otherwise in whole hours, and the
            // cast truncates in both cases. For example, 45.9 minutes gives "45m old" and 2 hours
            // 50 minutes gives "2h old".
            var ageText = age.TotalHours < 1d
                ? string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalMinutes}m old")
                : string.Create(CultureInfo.InvariantCulture, $"{(int)age.TotalHours}h old");
            // With the examples above, the status reads "(cached, 45m old)".
            ModelRefreshStatus = "(cached, " + ageText + ")";
        }
    }
}
