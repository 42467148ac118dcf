namespace Garneno.Config;

using Garneno.Config.Lenses;

/// <summary>
/// A typed view over a strict PAN-OS <c>show config</c> tree.
///
/// The document owns its <see cref="ConfigNode"/> tree and exposes per-device
/// views through the lenses.
/// </summary>
public sealed class PanConfigDocument
{
    /// <summary>
    /// Devices and Shared are computed once here from root, so later changes to the tree are not
    /// reflected in them.
    /// </summary>
    internal PanConfigDocument(
        PanConfigKind kind,
        string? version,
        ConfigNode root,
        long scrubbedControlBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(root);

        Kind = kind;
        Version = version;
        Root = root;
        ScrubbedControlBytes = scrubbedControlBytes;

        Devices = LensParsing.EntriesOf(
            root,
            "devices",
            static entry => new DeviceLens(entry));

        // Pushed shared policy keeps its shared settings under "panorama" rather than "shared";
        // Shared is null when the chosen container is absent.
        var sharedContainer = kind == PanConfigKind.PushedSharedPolicy
            ? root.Child("panorama")
            : root.Child("shared");
        Shared = sharedContainer is null ? null : new SharedLens(sharedContainer);
    }

    public PanConfigKind Kind { get; }

    public string? Version { get; }

    public ConfigNode Root { get; }

    /// <summary>Number of control bytes removed during pre-scrub.</summary>
    public long ScrubbedControlBytes { get; }

    public IReadOnlyList<DeviceLens> Devices { get; }

    public SharedLens? Shared { get; }

    /// <summary>
    /// Walk a typed path against the document and return the matching node, or
    /// <c>null</c> when no node lives at that path. The first segment must name
    /// the document root; subsequent segments descend through matching child
    /// nodes. Segments without an <see cref="ConfigPathSegment.Key"/> match only
    /// children that carry no entry key.
    /// </summary>
    public ConfigNode? FindNode(ConfigNodePath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var segments = path.ToSegments();
        // An empty path names no node, not even the root.
        if (segments.Count == 0)
        {
            return null;
        }

        var first = segments[0];
        // The root must match both name and entry key; a null segment key matches only a root with
        // no entry key.
        if (!string.Equals(Root.Name, first.Name, StringComparison.Ordinal) ||
            !string.Equals(Root.EntryKey, first.Key, StringComparison.Ordinal))
        {
            return null;
        }

        var current = Root;
        for (var index = 1; index < segments.Count; index++)
        {
            var segment = segments[index];
            ConfigNode? match = null;
            // Only the first child matching name and key is followed; later duplicates are never
            // reached.
            foreach (var child in current.Children)
            {
                if (string.Equals(child.Name, segment.Name, StringComparison.Ordinal) &&
                    string.Equals(child.EntryKey, segment.Key, StringComparison.Ordinal))
                {
                    match = child;
                    break;
                }
            }

            // Any missing step ends the walk with null rather than throwing.
            if (match is null)
            {
                return null;
            }

            current = match;
        }

        return current;
    }
}
