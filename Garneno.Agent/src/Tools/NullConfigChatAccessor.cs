using Garneno.Config;

namespace Garneno.Agent.Tools;

/// <summary>
/// No config loaded; every config tool short-circuits before reaching the
/// boundary. Reaching these methods means a regression in
/// <see cref="ConfigChatSourcesContext.EnsureAvailable"/>, and we fail
/// loudly rather than send unredacted text.
/// </summary>
internal sealed class NullConfigChatAccessor : IConfigChatAccessor
{
    public static NullConfigChatAccessor Instance { get; } = new();

    /// <summary>
    /// The empty list is what config tools check before touching the boundary. An empty Sources
    /// must keep meaning "no config loaded".
    /// </summary>
    public IReadOnlyList<ConfigChatSource> Sources => [];

    /// <summary>
    /// Throws instead of returning an empty string, so a missed guard cannot pass for a successful
    /// serialization.
    /// </summary>
    public string SerializeForBoundary(
        ConfigNode subtree,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            "No config is loaded; the boundary serializer must not be called. "
            + "A config tool reached the boundary without first checking Sources — that is a guard regression.");

    public string TokenizeForBoundary(
        string identityValue,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            "No config is loaded; the boundary tokenizer must not be called. "
            + "A config tool reached the boundary without first checking Sources — that is a guard regression.");
}
