/*
 * Prepares a config subtree for sending to a model and maps the reply back. It scrubs secrets,
 * rewrites identity-classified values into tokens recorded in a caller-supplied session map, and
 * serializes the result to XML; RestoreForDisplay later restores tokens in the model's reply
 * through that same map. Each call derives a boundary policy from the caller's policy that forces
 * redaction of a fixed set of secret token types. Identity strings go through the tokenization
 * service first and fall back to the ConfigIdentity action only when no detector matched. The tree
 * walk rebuilds only the nodes whose content changed and reuses the rest.
 */
using Garneno.Privacy;
using Garneno.Privacy.Generators;
using Microsoft.Extensions.Logging;

namespace Garneno.Config;

/// <summary>
/// Tokenize-before-model boundary for Config mode (spec 5.17).
/// Caller owns the per-session <see cref="TokenMap"/>; this type never calls
/// <see cref="Garneno.Privacy.ITokenizationService.ResetSession"/>.
/// </summary>
public sealed partial class ConfigTokenizationAdapter
{
    internal const string ConfigIdentityRedactionMarker = "[REDACTED-ConfigIdentity]";

    /// <summary>
    /// These types are forced to Redact on every boundary pass, whatever the caller's policy says
    /// for them.
    /// </summary>
    private static readonly TokenType[] SecretBackstopTypes =
    [
        TokenType.UrlCredentials,
        TokenType.ApiKey,
        TokenType.Jwt,
        TokenType.PrivateKeyBlock,
        TokenType.ConnectionString
    ];

    private readonly ILogger<ConfigTokenizationAdapter> _logger;
    /// <summary>
    /// A single generator instance serves every opaque identity token this adapter creates.
    /// </summary>
    private readonly ConfigIdentityGenerator _configIdentity = new();

    public ConfigTokenizationAdapter(
        ITokenizationService tokenization,
        ILogger<ConfigTokenizationAdapter> logger)
    {
        ArgumentNullException.ThrowIfNull(tokenization);
        ArgumentNullException.ThrowIfNull(logger);
        Tokenization = tokenization;
        _logger = logger;
    }

    internal ITokenizationService Tokenization { get; }

    /// <summary>Scrub secrets, serialize to XML, and tokenize identities for the model egress.</summary>
    public string SerializeForBoundary(
        ConfigNode subtree,
        TokenizationPolicy policy,
        TokenMap sessionMap,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(subtree);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(sessionMap);
        cancellationToken.ThrowIfCancellationRequested();

        // Scrubbing runs first, so the walk below and the XML output only see the scrubbed tree.
        ConfigNode scrubbed = ConfigSecretScrubber.Scrub(subtree);
        TokenizationPolicy boundary = BuildBoundaryPolicy(policy);
        // TokenizeTree increments this for every node it visits, including Secret nodes but not
        // their descendants; it feeds only the trace log.
        var walkNodes = 0;
        ConfigNode tokenized = TokenizeTree(
            scrubbed, policy, boundary, sessionMap, ref walkNodes, cancellationToken);

        string xml = ConfigXmlWriter.ToXmlString(tokenized);
        LogSerialized(walkNodes, sessionMap.Count);
        return xml;
    }

    /// <summary>
    /// Tokenizes a single identity-valued string (cert CN/O/serial, etc.) for display into the
    /// boundary session map (same ladder as <see cref="SerializeForBoundary"/> per-leaf passes).
    /// </summary>
    public string TokenizeIdentityValue(
        string value,
        TokenizationPolicy policy,
        TokenMap sessionMap,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(sessionMap);
        TokenizationPolicy boundary = BuildBoundaryPolicy(policy);
        return TokenizeIdentity(value, policy, boundary, sessionMap, cancellationToken);
    }

    /// <summary>Restore user-visible originals after the model responds.</summary>
    public string RestoreForDisplay(string modelText, TokenMap sessionMap)
    {
        ArgumentNullException.ThrowIfNull(modelText);
        ArgumentNullException.ThrowIfNull(sessionMap);
        // Only tokens recorded in this map can be restored, so it must be the map passed to the
        // earlier serialize or tokenize calls.
        return Tokenization.Detokenize(modelText, sessionMap);
    }

    private static TokenizationPolicy BuildBoundaryPolicy(TokenizationPolicy session)
    {
        // Copies the caller's actions so that forcing Redact below leaves the session policy's
        // dictionary untouched; `with` then yields a policy that differs only in TypeActions.
        var typeActions = new Dictionary<TokenType, TypeAction>(session.TypeActions);
        foreach (TokenType secretType in SecretBackstopTypes)
            typeActions[secretType] = TypeAction.Redact;

        return session with { TypeActions = typeActions };
    }

    /// <summary>
    /// A policy with no ConfigIdentity entry is treated as Tokenize.
    /// </summary>
    private static TypeAction ConfigIdentityAction(TokenizationPolicy session) =>
        session.TypeActions.TryGetValue(TokenType.ConfigIdentity, out TypeAction action)
            ? action
            : TypeAction.Tokenize;

    private string TokenizeIdentity(
        string value,
        TokenizationPolicy session,
        TokenizationPolicy boundary,
        TokenMap map,
        System.Threading.CancellationToken cancellationToken)
    {
        // Blank input comes back as the same reference, so TokenizeTree sees no change for it.
        if (string.IsNullOrWhiteSpace(value))
            return value;

        TokenizedContent content = Tokenization.Tokenize(
            value, boundary, map, cancellationToken);
        // If any detector matched, the service's output is used as it stands and the
        // ConfigIdentity fallback is not applied.
        if (content.Stats.TotalValuesDetected > 0)
            return content.Content;

        // Only values no detector recognized reach here; Off keeps the raw text, Redact uses a
        // fixed marker that cannot be restored, anything else maps to an opaque token.
        return ConfigIdentityAction(session) switch
        {
            TypeAction.Off => value,
            TypeAction.Redact => ConfigIdentityRedactionMarker,
            _ => OpaqueIdentityToken(value, boundary.SessionSeed, map)
        };
    }

    private string OpaqueIdentityToken(string value, int seed, TokenMap map)
    {
        // The boundary seed equals the session seed because `with` changed only TypeActions, so
        // this fallback and the service use the same seed.
        return map.GetOrAdd(
            value,
            TokenType.ConfigIdentity,
            _configIdentity,
            seed,
            out _);
    }

    private ConfigNode TokenizeTree(
        ConfigNode node,
        TokenizationPolicy session,
        TokenizationPolicy boundary,
        TokenMap map,
        ref int nodeCount,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        nodeCount++;

        // Secret nodes return before recursion, so nothing beneath them is tokenized or counted;
        // their content stays as the scrubber left it.
        ConfigNodeSensitivity sensitivity = PanConfigSensitivitySchema.Classify(node);
        if (sensitivity == ConfigNodeSensitivity.Secret)
        {
            return node;
        }

        bool identity = sensitivity == ConfigNodeSensitivity.Identity;
        IReadOnlyList<ConfigAttributePair> attributes = node.Attributes;
        // Only Identity nodes have their attribute values and text tokenized; other nodes pass
        // through and only their children are walked.
        if (identity && node.Attributes.Count > 0)
        {
            // A new array is built for every identity node that has attributes, so such nodes are
            // always rebuilt even when no value changed.
            var tokenizedAttributes = new ConfigAttributePair[node.Attributes.Count];
            for (var i = 0; i < node.Attributes.Count; i++)
            {
                ConfigAttributePair attribute = node.Attributes[i];
                tokenizedAttributes[i] = new ConfigAttributePair(
                    attribute.Name,
                    TokenizeIdentity(attribute.Value, session, boundary, map, cancellationToken));
            }

            attributes = tokenizedAttributes;
        }

        string? value = node.Value;
        if (identity && node.Value is { } rawValue)
        {
            value = TokenizeIdentity(rawValue, session, boundary, map, cancellationToken);
        }

        ConfigNode[]? tokenizedChildren = null;
        for (var i = 0; i < node.Children.Count; i++)
        {
            ConfigNode child = TokenizeTree(
                node.Children[i], session, boundary, map, ref nodeCount, cancellationToken);
            // Copy-on-write: the array is allocated at the first child that came back as a
            // different object, and the earlier, unchanged children are copied in. Example: with
            // children A, B, C where only B changes, allocation happens at i = 1, A is copied, B'
            // is stored, then C is stored at i = 2.
            if (tokenizedChildren == null && !ReferenceEquals(child, node.Children[i]))
            {
                tokenizedChildren = new ConfigNode[node.Children.Count];
                for (var j = 0; j < i; j++)
                    tokenizedChildren[j] = node.Children[j];
            }

            if (tokenizedChildren != null)
                tokenizedChildren[i] = child;
        }

        // These are reference checks, not string equality, so a tokenized value whose text equals
        // the original still counts as a change.
        bool changed = !ReferenceEquals(attributes, node.Attributes)
            || !ReferenceEquals(value, node.Value)
            || tokenizedChildren != null;

        // Returning the same instance lets the parent detect that this subtree needs no copy.
        if (!changed)
            return node;

        // Path is carried over from the original node, so the rebuilt node reports the same
        // location.
        return new ConfigNode(
            node.Name,
            node.EntryKey,
            attributes,
            value,
            tokenizedChildren is null ? node.Children : tokenizedChildren,
            node.Path);
    }

    /// <summary>
    /// MapCount is the size of the whole session map, so it includes entries added by earlier calls
    /// that used the same map.
    /// </summary>
    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Trace,
        Message = "Config boundary serialization: {Nodes} nodes, {MapCount} distinct identity tokens after pass")]
    private partial void LogSerialized(int nodes, int mapCount);
}
