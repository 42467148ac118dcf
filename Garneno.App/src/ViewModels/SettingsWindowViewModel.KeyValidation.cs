/*
 * Checks LLM API keys from the settings window. TestConnectionAsync sends a one-message completion
 * using the typed key or the stored one, and shows the outcome in TestConnectionStatus.
 * ValidateEditedApiKeysForSaveAsync runs before a save: it goes through the configured providers,
 * asks _keyValidator about each key that differs from the stored secret, and marks the card of a
 * provider that fails. Both methods read stored secrets through _credentials and write to _log.
 * The save check stops at the first failing provider and returns true so the caller aborts the
 * save.
 */
using System.Globalization;
using System.Net.Http;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent;
using Garneno.App.Services;
using Garneno.App.ViewModels.Settings;
using Garneno.App.Views;
using Garneno.Config;
using Garneno.Llm;
using Garneno.Llm.Anthropic;
using Garneno.Projects;

namespace Garneno.App.ViewModels;

public sealed partial class SettingsWindowViewModel : ObservableObject
{
    internal async Task TestConnectionAsync(CancellationToken ct)
    {
        // A non-blank typed entry is used before the stored secret. A blank entry falls back to
        // the credential store, and a missing secret becomes empty so the check below reports it.
        var storedKey = string.IsNullOrWhiteSpace(ApiKeyEntry)
            ? _credentials.GetSecret(AnthropicKeyName) ?? string.Empty
            : ApiKeyEntry;
        if (string.IsNullOrWhiteSpace(storedKey))
        {
            TestConnectionStatus = "No API key configured.";
            return;
        }

        // This flag is set before the await and cleared in the finally block, so it goes back to
        // false after success, after a handled failure, and after any other exception that
        // escapes.
        IsTestingConnection = true;
        TestConnectionStatus = "Testing…";

        try
        {
            using var httpClient = AnthropicProvider.BuildDefaultClient(storedKey);
            var provider = new AnthropicProvider(httpClient);
            // A ten-token limit keeps the ping cheap. ConfigureAwait(true) resumes on the captured
            // context, where the status properties are then set.
            var response = await provider.CompleteAsync(
                    systemPrompt: null,
                    messages: [ChatMessage.User("ping")],
                    model: "claude-haiku-4-5-20251001",
                    maxTokens: 10,
                    cancellationToken: ct)
                .ConfigureAwait(true);
            // For example, 8 input tokens and 2 output tokens display "✓ Connected (10 tokens)".
            // The invariant culture keeps the number's format the same on every locale.
            var total = response.Usage.InputTokens + response.Usage.OutputTokens;
            TestConnectionStatus = string.Create(CultureInfo.InvariantCulture, $"✓ Connected ({total} tokens)");
        }
        catch (LlmException ex)
        {
            // Errors raised at the provider level show their own message to the user.
            TestConnectionStatus = $"✗ {ex.Message}";
            LogConnectionTestFailed(_log, ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport failures (DNS, connection, proxy, TLS, timeout) are reported as a network
            // problem instead of escaping the button handler.
            TestConnectionStatus = "✗ Network error — check your connection.";
            LogConnectionTestNetworkFailure(_log, ex);
        }
        finally
        {
            IsTestingConnection = false;
        }
    }

    /// <summary>
    /// Before saving, verifies every provider whose key the user edited. An edited key whose base URL
    /// is not a full web address, that the provider rejects, or that could not be checked because the
    /// provider was unreachable is flagged on its card and stops the save; the unchecked cases also
    /// raise <see cref="ShowSaveAnywayAction"/>. Returns <see langword="true"/> when the save must stop.
    /// </summary>
    private async Task<bool> ValidateEditedApiKeysForSaveAsync(CancellationToken ct)
    {
        foreach (var provider in LlmSettings.Providers)
        {
            if (!provider.HasApiKey)
            {
                // Removing a key needs no validation.
                continue;
            }
            // A key equal to the stored secret is skipped, with a missing secret compared as
            // empty, so only edited keys are sent for checking.
            if (string.Equals(
                    _credentials.GetSecret(provider.Descriptor.CredentialKey) ?? string.Empty,
                    provider.ApiKey,
                    StringComparison.Ordinal))
            {
                continue;
            }

            var addressProblem = provider.EndpointAddressProblem;
            if (addressProblem is not null)
            {
                // Without a usable base URL there is nothing to check the key against.
                provider.Status = LlmProviderStatus.Unreachable;
                provider.StatusMessage = addressProblem;
                provider.IsExpanded = true;
                SaveValidationMessage =
                    $"The {provider.DisplayName} base URL is not a full web address, so the changed key could not be " +
                    "checked — enter it starting with http:// or https:// and Save again, or Save anyway to keep " +
                    "the key unchecked.";
                ShowSaveAnywayAction = true;
                LogSaveKeyEndpointAddressInvalid(_log, provider.Descriptor.ProviderType);
                return true;
            }

            // The key is checked against the provider's own base URL, which is known to be a full
            // address at this point.
            var result = await _keyValidator
                .ValidateAsync(provider.Descriptor.ProviderType, provider.ApiKey, provider.BaseUrl, ct)
                .ConfigureAwait(true);
            switch (result.Outcome)
            {
                case ApiKeyValidationOutcome.Invalid:
                    provider.Status = LlmProviderStatus.AuthFailed;
                    provider.StatusMessage =
                        $"Invalid key — this key was rejected by {provider.DisplayName}; check for typos or expiration.";
                    provider.IsExpanded = true;
                    SaveValidationMessage =
                        $"The {provider.DisplayName} key was rejected — fix or clear it, then Save again. " +
                        "Nothing was saved.";
                    LogSaveKeyRejected(_log, provider.Descriptor.ProviderType);
                    return true;

                // Unlike the Invalid case, the card's Status and StatusMessage stay as they were,
                // since the key itself was not judged.
                case ApiKeyValidationOutcome.Unreachable:
                    provider.IsExpanded = true;
                    SaveValidationMessage =
                        $"Couldn't reach {provider.DisplayName} to verify the changed key — check your " +
                        "connection and Save to retry, or Save anyway to keep it unverified.";
                    ShowSaveAnywayAction = true;
                    LogSaveKeyUnreachable(_log, provider.Descriptor.ProviderType);
                    return true;

                case ApiKeyValidationOutcome.Valid:
                    // A verified key also marks the provider Connected.
                    provider.Status = LlmProviderStatus.Connected;
                    provider.StatusMessage = result.RateLimited
                        ? "Key verified — the provider is rate-limiting right now; refresh models shortly."
                        : "Key verified.";
                    // After a valid result the loop goes on to the next provider.
                    break;
            }
        }

        // This is reached only when every edited key passed, so the save may proceed.
        return false;
    }
}
