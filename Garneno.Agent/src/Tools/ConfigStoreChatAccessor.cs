using Garneno.Config;
using Garneno.Privacy;

namespace Garneno.Agent.Tools;

/// <summary>
/// The config chat's view of the session's config store: every held source, in load order, and
/// the boundary through which a subtree or an identity value reaches the model (secrets scrubbed,
/// identities tokenized into one map for the session).
/// </summary>
public sealed class ConfigStoreChatAccessor : IConfigChatAccessor
{
    private readonly IConfigSessionStore _store;
    private readonly ConfigTokenizationAdapter _boundary;
    private readonly ITokenizationPolicyProvider _policy;
    private readonly TokenMap _sessionMap = new();

    public ConfigStoreChatAccessor(
        IConfigSessionStore store,
        ConfigTokenizationAdapter boundary,
        ITokenizationPolicyProvider policy)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _boundary = boundary ?? throw new ArgumentNullException(nameof(boundary));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public IReadOnlyList<ConfigChatSource> Sources =>
        [.. _store.Sources.Select(s => new ConfigChatSource(this, s.Document, s.Id, s.DisplayName))];

    public string SerializeForBoundary(ConfigNode subtree, CancellationToken cancellationToken = default) =>
        _boundary.SerializeForBoundary(subtree, _policy.GetPolicy(), _sessionMap, cancellationToken);

    public string TokenizeForBoundary(string identityValue, CancellationToken cancellationToken = default) =>
        _boundary.TokenizeIdentityValue(identityValue, _policy.GetPolicy(), _sessionMap, cancellationToken);
}
