/*
 * Turns one playbook text asset into an AnalysisPlaybook in three stages: StripVersion consumes a
 * leading '<!-- version: N -->' comment, SplitFrontmatter cuts the rest at the first two '---'
 * lines, and ParseFrontmatter reads the fenced lines into scalars, named lists, severity priors
 * and correlation edges. Everything after the second fence becomes the prompt addendum.
 * ParseFrontmatter is a single-pass state machine: each unindented line closes any pending item
 * and decides what the following indented lines feed. Every format error surfaces as an
 * InvalidOperationException that names the asset.
 */
using System.Globalization;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Native-Garneno analysis-playbook format, schema v1: parses an embedded
/// <c>Analysis/Playbooks/*.md</c> asset into an <see cref="AnalysisPlaybook"/>.
/// Kept a plain static class; a malformed asset throws
/// <see cref="InvalidOperationException"/>, never silently degraded.
///
/// <para>The front matter grammar is a deliberately small hand-coded YAML
/// subset (indentation-nested block lists plus inline <c>[a, b]</c> lists) so
/// the embedded <c>.md</c> assets stay self-describing and the loader stays
/// dependency-free — no YAML library ships.</para>
/// </summary>
public static class AnalysisPlaybookLoader
{
    /// <summary>
    /// Each line is compared after trimming, so a fence may carry surrounding whitespace. A line
    /// such as '----' or '--- x' is not a fence.
    /// </summary>
    private const string FrontmatterFence = "---";

    /// <summary>
    /// Parses one playbook asset's text into its <see cref="AnalysisPlaybook"/>.
    /// </summary>
    /// <param name="rawText">The asset file's full text.</param>
    /// <param name="assetName">
    /// The asset's file base name, included verbatim in every error message so a
    /// malformed asset is unambiguous to fix.
    /// </param>
    public static AnalysisPlaybook Parse(string rawText, string assetName)
    {
        ArgumentNullException.ThrowIfNull(rawText);
        ArgumentNullException.ThrowIfNull(assetName);

        // The order is fixed: the version comment must come first, and the fence search only sees
        // the text after it.
        var (version, afterVersion) = StripVersion(rawText, assetName);
        var (frontmatter, body) = SplitFrontmatter(afterVersion, assetName);
        var fields = ParseFrontmatter(frontmatter, assetName);

        var key = RequireScalar(fields, "key", assetName);
        var displayName = RequireScalar(fields, "displayName", assetName);
        // Unlike key and displayName, 'extends' is optional: a missing or blank value becomes null
        // instead of throwing.
        string? extends = fields.Scalars.TryGetValue("extends", out var extendsValue)
            && !string.IsNullOrWhiteSpace(extendsValue) ? extendsValue : null;

        // GetList yields an empty list for list keys absent from the front matter, so omitted
        // sections are not errors. The body is trimmed, so nothing after the second fence gives an
        // empty addendum.
        return new AnalysisPlaybook(
            Key: key,
            DisplayName: displayName,
            Aliases: fields.GetList("aliases"),
            PromptAddendum: body.Trim(),
            KnownIssues: fields.GetList("knownIssues"),
            CorrelationHints: fields.GetList("correlationHints"),
            SeverityPriors: fields.SeverityPriors,
            SuggestedFollowUps: fields.GetList("suggestedFollowUps"),
            Version: version,
            CorrelatesWith: fields.CorrelatesWith,
            Extends: extends);
    }

    private static (int Version, string Remainder) StripVersion(string text, string assetName)
    {
        // A leading BOM, spaces, tabs or line breaks are tolerated; otherwise the version comment
        // must open the text.
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (!trimmed.StartsWith("<!--", StringComparison.Ordinal))
        {
            throw Malformed(
                assetName,
                "missing leading '<!-- version: N -->' comment");
        }

        // The first '-->' ends the comment. For example, in '<!-- version: 3 -->' the inner text
        // becomes ' version: 3 '.
        var closeIndex = trimmed.IndexOf("-->", StringComparison.Ordinal);
        if (closeIndex < 0)
        {
            throw Malformed(assetName, "unterminated '<!-- version: N -->' comment");
        }

        var inner = trimmed[4..closeIndex]; // between "<!--" and "-->"
        var colon = inner.IndexOf(':', StringComparison.Ordinal);
        // The key before the first colon must be 'version' in any case, and the rest must parse as
        // an integer of at least 1. For example, 'version: 3' passes, while 'version: 0', 'v: 3'
        // or 'version: x' throw.
        if (colon < 0
            || !inner[..colon].Trim().Equals("version", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(inner[(colon + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version)
            || version < 1)
        {
            throw Malformed(assetName, "the version comment must read '<!-- version: N -->' with N ≥ 1");
        }

        // Only line breaks are stripped after '-->'. Any stray spaces do not matter, because fence
        // detection trims each line.
        var remainder = trimmed[(closeIndex + "-->".Length)..].TrimStart('\r', '\n');
        return (version, remainder);
    }

    private static (string Frontmatter, string Body) SplitFrontmatter(string text, string assetName)
    {
        // CRLF is normalised first so that splitting on '\n' leaves no trailing '\r'. The body is
        // rejoined with '\n' only.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');

        var firstFence = -1;
        var secondFence = -1;
        // Only the first two fence lines count. Later '---' lines, such as markdown rules in the
        // body, stay in the body, and any lines before the first fence are dropped.
        for (var i = 0; i < lines.Length; i++)
        {
            if (!lines[i].Trim().Equals(FrontmatterFence, StringComparison.Ordinal))
            {
                continue;
            }

            if (firstFence < 0)
            {
                firstFence = i;
            }
            else
            {
                secondFence = i;
                break;
            }
        }

        if (firstFence < 0 || secondFence < 0)
        {
            throw Malformed(assetName, "missing the '---'-fenced frontmatter block");
        }

        // Example: lines ['---', 'key: a', '---', 'Body'] give firstFence 0 and secondFence 2, so
        // the front matter is 'key: a' and the body is 'Body'. A closing fence on the last line
        // gives an empty body.
        var frontmatter = string.Join('\n', lines[(firstFence + 1)..secondFence]);
        var body = secondFence + 1 < lines.Length
            ? string.Join('\n', lines[(secondFence + 1)..])
            : string.Empty;
        return (frontmatter, body);
    }

    private static FrontmatterFields ParseFrontmatter(string frontmatter, string assetName)
    {
        var fields = new FrontmatterFields();
        var lines = frontmatter.Split('\n');
        // Three modes are mutually exclusive: a plain list key, severityPriors or correlatesWith.
        // The builders hold the item being assembled until a new '- ' item, a top-level line or
        // the end of input flushes it.
        string? currentListKey = null;
        var inSeverityPriors = false;
        var inCorrelatesWith = false;
        var severityPriorBuilder = new SeverityPriorBuilder();
        var correlatesWithBuilder = new CorrelatesWithBuilder();

        foreach (var raw in lines)
        {
            var trimmedEnd = raw.TrimEnd();
            // Blank lines and lines starting with '#' are skipped anywhere, including inside
            // lists. A '#' later in a line is kept as content.
            if (trimmedEnd.Length == 0 || trimmedEnd.TrimStart().StartsWith('#'))
            {
                continue;
            }

            var content = trimmedEnd.TrimStart();

            // Nesting depends only on whether the raw line starts with whitespace; depth is not
            // measured. Any indented line belongs to the most recent top-level key. raw[0] exists
            // because blank lines were already skipped.
            if (!char.IsWhiteSpace(raw[0]))
            {
                // Pending items are closed before the mode changes, so an incomplete prior or edge
                // is reported at the next top-level key.
                FlushSeverityPrior();
                FlushCorrelatesWith();
                inSeverityPriors = false;
                inCorrelatesWith = false;
                currentListKey = null;

                var (key, value) = SplitKeyValue(content, assetName);
                // A key with an inline value is a scalar, and a repeated scalar key keeps its last
                // value. An empty value opens a block, which is one of the two structured sections
                // or a plain list.
                if (value.Length > 0)
                {
                    fields.Scalars[key] = Unquote(value);
                }
                else if (key.Equals("severityPriors", StringComparison.Ordinal))
                {
                    inSeverityPriors = true;
                }
                else if (key.Equals("correlatesWith", StringComparison.Ordinal))
                {
                    inCorrelatesWith = true;
                }
                else
                {
                    currentListKey = key;
                    // TryAdd keeps an existing list, so repeating a list header appends to its
                    // earlier items. A header with no items still yields an empty list.
                    fields.Lists.TryAdd(key, []);
                }

                continue;
            }

            if (inSeverityPriors)
            {
                // A '- ' line starts a new item and carries the item's first field. For example,
                // '- pattern: timeout' sets Pattern, and a following indented 'severity: high'
                // line fills the same open item.
                if (content.StartsWith("- ", StringComparison.Ordinal))
                {
                    // First inline field sits on the same line as the dash.
                    FlushSeverityPrior();
                    severityPriorBuilder.Open = true;
                    ApplySeverityPriorField(content[2..].Trim(), severityPriorBuilder, assetName);
                }
                else
                {
                    if (!severityPriorBuilder.Open)
                    {
                        throw Malformed(assetName, "a 'severityPriors' field appeared before its '- pattern:' item");
                    }

                    ApplySeverityPriorField(content, severityPriorBuilder, assetName);
                }
            }
            else if (inCorrelatesWith)
            {
                if (content.StartsWith("- ", StringComparison.Ordinal))
                {
                    FlushCorrelatesWith();
                    // Same shape as severityPriors: '- targetKey: x' opens an edge, and later
                    // indented lines such as 'strength: 80' fill it.
                    correlatesWithBuilder.Open();
                    ApplyCorrelatesWithField(content[2..].Trim(), correlatesWithBuilder, assetName);
                }
                else
                {
                    if (!correlatesWithBuilder.IsOpen)
                    {
                        throw Malformed(assetName, "a 'correlatesWith' field appeared before its '- targetKey:' item");
                    }

                    ApplyCorrelatesWithField(content, correlatesWithBuilder, assetName);
                }
            }
            else
            {
                // Plain block-list item under the most recent key.
                if (currentListKey is null)
                {
                    throw Malformed(assetName, $"indented line '{content}' has no parent list key");
                }

                if (!content.StartsWith("- ", StringComparison.Ordinal))
                {
                    throw Malformed(
                        assetName,
                        $"expected a '- ' list item under '{currentListKey}', got '{content}'");
                }

                // List items are unquoted but not deduplicated. For example, '  - "foo"' adds foo.
                fields.Lists[currentListKey].Add(Unquote(content[2..].Trim()));
            }
        }

        // The last item has no following top-level line to close it, so it is flushed here.
        FlushSeverityPrior();
        FlushCorrelatesWith();
        return fields;

        // These local functions share the loop's builders and result. Replacing the builder resets
        // Open, Pattern, Severity and Suppress together.
        void FlushSeverityPrior()
        {
            if (!severityPriorBuilder.Open)
            {
                return;
            }

            // Both pattern and severity are required. suppressAsNoise is optional and defaults to
            // false.
            if (severityPriorBuilder.Pattern is null || severityPriorBuilder.Severity is null)
            {
                throw Malformed(assetName, "every 'severityPriors' item needs both 'pattern:' and 'severity:'");
            }

            fields.SeverityPriors.Add(new SeverityPrior(
                severityPriorBuilder.Pattern,
                severityPriorBuilder.Severity,
                severityPriorBuilder.Suppress));
            severityPriorBuilder = new SeverityPriorBuilder();
        }

        void FlushCorrelatesWith()
        {
            // Build returns null when no item is open, so flushing between sections only resets
            // the builder.
            var edge = correlatesWithBuilder.Build(assetName);
            if (edge is not null)
            {
                fields.CorrelatesWith.Add(edge);
            }

            correlatesWithBuilder.Reset();
        }
    }

    private static (string Key, string Value) SplitKeyValue(string line, string assetName)
    {
        // The split happens at the first colon, so values may contain colons but keys may not. For
        // example, 'displayName: A: B' gives the key displayName and the value 'A: B'.
        var colon = line.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0)
        {
            throw Malformed(assetName, $"unrecognised frontmatter line '{line}'");
        }

        return (line[..colon].Trim(), line[(colon + 1)..].Trim());
    }

    private static void ApplySeverityPriorField(
        string text,
        SeverityPriorBuilder builder,
        string assetName)
    {
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0)
        {
            throw Malformed(assetName, $"malformed severityPriors field '{text}'");
        }

        var key = text[..colon].Trim();
        var value = Unquote(text[(colon + 1)..].Trim());
        // Any other field name throws, and a field repeated within one item overwrites the earlier
        // value.
        switch (key)
        {
            case "pattern":
                builder.Pattern = value;
                break;
            case "severity":
                builder.Severity = value;
                break;
            case "suppressAsNoise":
                // Only 'true', in any case, sets suppression. Every other value, such as 'yes',
                // silently means false.
                builder.Suppress = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                break;
            default:
                throw Malformed(assetName, $"unknown severityPriors field '{key}'");
        }
    }

    /// <summary>
    /// Folds one matrix-link block-list item's text into the builder the way
    /// <see cref="ApplySeverityPriorField"/> folds a severity-prior item: a
    /// <c>targetKey:</c>, <c>pivots:</c> (inline <c>[a, b]</c> list),
    /// <c>relationship:</c>, or <c>strength:</c> field.
    /// </summary>
    private static void ApplyCorrelatesWithField(
        string text,
        CorrelatesWithBuilder builder,
        string assetName)
    {
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0)
        {
            throw Malformed(assetName, $"malformed correlatesWith field '{text}'");
        }

        var key = text[..colon].Trim();
        // The value is left quoted here because pivots needs its brackets intact; each branch
        // unquotes only where it applies. A quoted strength such as '"80"' therefore fails the
        // integer parse.
        var value = text[(colon + 1)..].Trim();
        switch (key)
        {
            case "targetKey":
                builder.TargetKey = Unquote(value);
                break;
            case "relationship":
                builder.Relationship = Unquote(value);
                break;
            case "pivots":
                builder.Pivots = ParseInlineList(value, assetName);
                break;
            case "strength":
                // No range check is applied. A missing strength falls back to 50 in Build.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var strength))
                {
                    throw Malformed(assetName, $"correlatesWith 'strength' must be an integer, got '{value}'");
                }

                builder.Strength = strength;
                break;
            default:
                throw Malformed(assetName, $"unknown correlatesWith field '{key}'");
        }
    }

    private static List<string> ParseInlineList(string value, string assetName)
    {
        if (value.Length < 2 || value[0] != '[' || value[^1] != ']')
        {
            throw Malformed(
                assetName,
                $"correlatesWith 'pivots' must be an inline '[a, b]' list, got '{value}'");
        }

        // The text is split on every comma with no quote awareness, and empty parts are dropped.
        // For example, "[a, 'b', ]" gives [a, b], and '[]' gives an empty list.
        var inner = value[1..^1].Trim();
        if (inner.Length == 0)
        {
            return [];
        }

        var items = new List<string>();
        foreach (var part in inner.Split(','))
        {
            var trimmed = Unquote(part.Trim());
            if (trimmed.Length > 0)
            {
                items.Add(trimmed);
            }
        }

        return items;
    }

    private static string RequireScalar(FrontmatterFields fields, string key, string assetName)
        => fields.Scalars.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw Malformed(assetName, $"missing required '{key}:' scalar");

    /// <summary>
    /// At most one matching outer pair of quotes is removed, with no escape handling. Mismatched or
    /// single quote characters are left as they are.
    /// </summary>
    private static string Unquote(string value)
        => IsWrappedIn(value, '"') || IsWrappedIn(value, '\'')
            ? value[1..^1]
            : value;

    private static bool IsWrappedIn(string value, char quote)
        => value.Length >= 2 && value[0] == quote && value[^1] == quote;

    /// <summary>
    /// Every parse error goes through this helper, so each message carries the asset name and the
    /// specific detail.
    /// </summary>
    private static InvalidOperationException Malformed(string assetName, string detail)
        => new(
            $"Analysis playbook asset '{assetName}' is malformed: {detail}. Fix the embedded asset under Analysis/Playbooks/.");

    /// <summary>
    /// Builds one <c>severityPriors:</c> block-list item field by field — the
    /// loader fills it incrementally as the item's lines are read.
    /// </summary>
    private sealed class SeverityPriorBuilder
    {
        public string? Pattern { get; set; }

        public string? Severity { get; set; }

        /// <summary>
        /// Set only by a suppressAsNoise field; otherwise it stays false.
        /// </summary>
        public bool Suppress { get; set; }

        /// <summary>
        /// Set when a '- ' item line is read. While false, a continuation field has no item to
        /// belong to.
        /// </summary>
        public bool Open { get; set; }
    }

    /// <summary>
    /// Builds one <c>correlatesWith:</c> block-list item field by field —
    /// mirrors <see cref="SeverityPriorBuilder"/>: the loader fills it
    /// incrementally as the item's lines are read.
    /// </summary>
    private sealed class CorrelatesWithBuilder
    {
        /// <summary>
        /// Changed only by Open and Reset, which lets Build tell that no item is pending.
        /// </summary>
        public bool IsOpen { get; private set; }

        public string? TargetKey { get; set; }

        /// <summary>
        /// Defaults to empty, so an edge without pivots is valid. Reset assigns a fresh list rather
        /// than clearing this one, so an already built edge keeps its pivots.
        /// </summary>
        public List<string> Pivots { get; set; } = [];

        public string? Relationship { get; set; }

        public int? Strength { get; set; }

        public void Open() => IsOpen = true;

        public void Reset()
        {
            IsOpen = false;
            TargetKey = null;
            Pivots = [];
            Relationship = null;
            Strength = null;
        }

        public CorrelationEdge? Build(string assetName)
        {
            if (!IsOpen)
            {
                return null;
            }

            // targetKey and relationship are required for every edge, while pivots and strength
            // are optional.
            if (string.IsNullOrWhiteSpace(TargetKey) || string.IsNullOrWhiteSpace(Relationship))
            {
                throw Malformed(assetName, "every 'correlatesWith' item needs both 'targetKey:' and 'relationship:'");
            }

            return new CorrelationEdge(
                TargetKey: TargetKey,
                Pivots: Pivots,
                Relationship: Relationship,
                Strength: Strength ?? 50);
        }
    }

    /// <summary>
    /// The front matter grammar's parsed fields: scalar key→value pairs, named
    /// block-list values, an ordered <c>severityPriors</c> list, and the
    /// matrix-link <c>correlatesWith</c> list.
    /// </summary>
    private sealed class FrontmatterFields
    {
        /// <summary>
        /// Keys use ordinal comparison and are case-sensitive, so 'Key:' does not satisfy the
        /// required 'key'.
        /// </summary>
        public Dictionary<string, string> Scalars { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, List<string>> Lists { get; } = new(StringComparer.Ordinal);

        public List<SeverityPrior> SeverityPriors { get; } = [];

        public List<CorrelationEdge> CorrelatesWith { get; } = [];

        /// <summary>
        /// A present key returns the stored list itself, and an absent key returns a new empty
        /// list.
        /// </summary>
        public List<string> GetList(string key)
            => Lists.TryGetValue(key, out var values) ? values : [];
    }
}
