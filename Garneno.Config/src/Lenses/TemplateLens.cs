namespace Garneno.Config.Lenses;

/// <summary>
/// A Panorama template (template/&lt;name&gt; in panorama.xml): its name, description, and the
/// device-level &lt;config&gt; subtree it nests.
/// </summary>
public sealed class TemplateLens
{
    public TemplateLens(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        Node = node;
        // An entry without a key gets an empty name rather than null, so Name never needs a null
        // check.
        Name = node.EntryKey ?? string.Empty;
        Description = LensParsing.ValueOf(node, "description");
        // Left as the raw node: the nested device config is not lensed here, so callers build
        // their own lenses over it.
        ConfigRoot = node.Child("config");
    }

    public ConfigNode Node { get; }

    public string Name { get; }

    public ConfigNodePath Path => Node.Path;

    public string? Description { get; }

    /// <summary>The template's &lt;config&gt; subtree, or null when the template has none.</summary>
    public ConfigNode? ConfigRoot { get; }
}
