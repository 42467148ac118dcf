/*
 * Two confirmations: removing a provider's key, and switching provider types while a model id from
 * the other provider is in play.
 */
namespace Garneno.App.Services;

public interface IProviderFlowConfirmer
{
    Task<bool> ConfirmRemoveKeyAsync(string providerDisplayName, CancellationToken ct = default);
    Task<bool> ConfirmProviderSwitchAsync(string fromProviderType, string toProviderType, string foreignModelId, CancellationToken ct = default);
}
