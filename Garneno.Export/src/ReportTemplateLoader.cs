using System.Reflection;

namespace Garneno.Export;

/// <summary>
/// Embedded + user-directory template loader.  Templates ship in this
/// assembly's resources (Templates/*.tpl); *.tpl files in the optional user
/// template directory override built-ins by key.
/// </summary>
public sealed class ReportTemplateLoader : IReportTemplateLoader
{
    private const string EmbeddedPrefix = "Garneno.Export.Templates.";
    private const string TplExtension = ".tpl";

    /// <summary>
    /// Built once on first access and then cached, so a user directory assigned after the first
    /// LoadAll or TryGet is never read.
    /// </summary>
    private readonly Lazy<IReadOnlyList<ReportTemplate>> _templates;

    /// <summary>
    /// Optional user-templates directory.  Set by the host before the first
    /// call to LoadAll.  Defaults to null (no user templates).
    /// </summary>
    public string? UserTemplateDirectory { get; set; }

    public ReportTemplateLoader()
    {
        _templates = new Lazy<IReadOnlyList<ReportTemplate>>(Build);
    }

    public IReadOnlyList<ReportTemplate> LoadAll() => _templates.Value;

    public ReportTemplate? TryGet(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Keys compare ordinally, so "Generic" and "generic" are different templates.
        return _templates.Value.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));
    }

    private List<ReportTemplate> Build()
    {
        var byKey = new Dictionary<string, ReportTemplate>();

        // A built-in key with no matching embedded resource, or whose resource fails to parse, is
        // skipped without error.
        foreach (var key in BuiltInOrder)
        {
            var t = LoadEmbedded(key);
            if (t is not null) byKey[key] = t;
        }

        if (UserTemplateDirectory is not null && Directory.Exists(UserTemplateDirectory))
        {
            foreach (var path in Directory.EnumerateFiles(UserTemplateDirectory, "*" + TplExtension))
            {
                var text = File.ReadAllText(path);
                var t = Parse(text);
                // Keyed by the parsed front-matter key rather than the file name; a user file
                // reusing a built-in key replaces it, and when two user files share a key the one
                // enumerated last wins.
                if (t is not null) byKey[t.Key] = t;
            }
        }

        // Order: built-ins first, then any user templates.
        var ordered = new List<ReportTemplate>();
        foreach (var key in BuiltInOrder)
        {
            // Removing each placed key leaves only user-only keys, which follow the built-ins.
            if (byKey.TryGetValue(key, out var t)) { ordered.Add(t); byKey.Remove(key); }
        }
        // Dictionary enumeration order is not guaranteed, so user-only templates have no defined
        // relative order.
        ordered.AddRange(byKey.Values);
        return ordered;
    }

    private static ReportTemplate? LoadEmbedded(string key)
    {
        var asm = typeof(ReportTemplateLoader).Assembly;
        var name = EmbeddedPrefix + key + TplExtension;
        using var stream = asm.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var r = new StreamReader(stream);
        var content = r.ReadToEnd();
        return Parse(content);
    }

    /// <summary>
    /// Parse a template file: leading front-matter between two `---` lines, then
    /// arbitrary Markdown.  Returns null if the file is empty or malformed.
    /// </summary>
    internal static ReportTemplate? Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        if (!content.StartsWith("---", StringComparison.Ordinal)) return null;
        // Searching from index 3 skips the opening marker; any later "---", even one inside a
        // header line, ends the header.
        var end = content.IndexOf("---", 3, StringComparison.Ordinal);
        if (end < 0) return null;
        var header = content.Substring(3, end - 3);
        // Only leading line breaks are removed; leading spaces or tabs in the body are kept.
        var body = content.Substring(end + 3).TrimStart('\r', '\n');

        var key = ExtractField(header, "key") ?? string.Empty;
        // Falls back to the key when no display_name line is present.
        var displayName = ExtractField(header, "display_name") ?? key;
        var description = ExtractField(header, "description") ?? string.Empty;
        // A header without a non-blank key field makes the whole template invalid.
        if (string.IsNullOrWhiteSpace(key)) return null;

        return new ReportTemplate(key, displayName, description, body);
    }

    private static string? ExtractField(string frontmatter, string fieldName)
    {
        foreach (var line in frontmatter.Split('\n'))
        {
            var trimmed = line.Trim();
            var prefix = fieldName + ":";
            // The first line starting with the field name wins, and since the prefix includes the
            // colon, "key:" does not match "keyword:".
            if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                return trimmed.Substring(prefix.Length).Trim();
        }
        return null;
    }

    private static readonly string[] BuiltInOrder =
    [
        "generic",
        "incident-postmortem",
        "security-incident",
        "compliance-audit",
        "customer-deliverable"
    ];
}
