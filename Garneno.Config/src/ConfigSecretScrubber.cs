using System.Globalization;
using System.Runtime.CompilerServices;

namespace Garneno.Config;

/// <summary>
/// Scrubs secret-bearing values out of a parsed config tree before it crosses the trust
/// boundary toward the model, returning a brand-new tree and leaving the input untouched.
/// </summary>
/// <remarks>
/// <para>
/// This is the scrub seam reserved in
/// <c>PanConfigSensitivitySchema</c>: <c>ConfigNodeSensitivity.Secret</c> marks what it
/// scrubs, and
/// <c>enable_password</c> / <c>authkey</c> / private key material become Secret there.
/// </para>
/// <para>
/// The scrub is purposely surgical: a node classified Secret keeps its <c>Name</c> and
/// <c>Path</c> (so the caller still sees that the element exists and where it sits) but its
/// entry key, attributes and descendants are dropped and its value is replaced with the
/// deterministic <see cref="MarkerPrefix"/> + element-name + "]" marker. Every other
/// element retains its full value, because the model genuinely needs rule content; the
/// scrub does not blanket-hash the tree — that would defeat the model's entire purpose.
/// </para>
/// <para>
/// The scrub never mutates its input: each time anything under a node is redacted, only
/// that node and its ancestors are rebuilt. Nodes that contain no Secret descendants are
/// returned by reference, so the cost is bounded by the actually redacted region rather
/// than the whole tree.
/// </para>
/// </remarks>
public static class ConfigSecretScrubber
{
    /// <summary>
    /// The deterministic marker for a redacted secret node; the node name fills the
    /// trailing hole, so the marker always names the element that was scrubbed.
    /// </summary>
    public const string MarkerPrefix = "[REDACTED-config-secret:";

    /// <summary>
    /// The redacted marker <see cref="Scrub"/> writes into a Secret node's value — pure
    /// function of <see cref="ConfigNode.Name"/> with an invariant-culture format so the
    /// marker, the envelope <c>redactions</c> set, and any Snapshot Identity that hashes
    /// the marker all agree across machines.
    /// </summary>
    public static string MarkerFor(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Invariant culture keeps the marker the same on every machine. Example: a node named
        // "authkey" gives "[REDACTED-config-secret:authkey]".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{MarkerPrefix}{node.Name}]");
    }

    public static ConfigNode Scrub(ConfigNode root)
    {
        ArgumentNullException.ThrowIfNull(root);

        return Rebuild(root);
    }

    private static ConfigNode Rebuild(ConfigNode node)
    {
        // A Secret node keeps its name and path, but its key, attributes and children are dropped,
        // so nothing below it can leak.
        if (PanConfigSensitivitySchema.Classify(node) == ConfigNodeSensitivity.Secret)
        {
            return new ConfigNode(
                node.Name,
                null,
                Array.Empty<ConfigAttributePair>(),
                MarkerFor(node),
                Array.Empty<ConfigNode>(),
                node.Path);
        }

        // Leaves that are not Secret are returned as they are.
        if (node.Children.Count == 0)
        {
            return node;
        }

        ConfigNode[] rebuiltChildren = new ConfigNode[node.Children.Count];
        var anyChanged = false;

        for (var index = 0; index < node.Children.Count; index++)
        {
            rebuiltChildren[index] = Rebuild(node.Children[index]);
            // Reference equality detects change, because Rebuild returns the very same instance
            // when nothing under it was redacted.
            anyChanged |= !ReferenceEquals(rebuiltChildren[index], node.Children[index]);
        }

        if (!anyChanged)
        {
            // An untouched subtree is shared with the input rather than copied, and the input is
            // never mutated.
            return node;
        }

        return new ConfigNode(
            node.Name,
            node.EntryKey,
            node.Attributes,
            node.Value,
            rebuiltChildren,
            node.Path);
    }
}
