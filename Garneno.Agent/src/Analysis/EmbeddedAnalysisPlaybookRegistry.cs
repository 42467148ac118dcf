using System.Globalization;
using System.Reflection;
using System.Text;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The playbooks that ship with the program: every embedded <c>Analysis/Playbooks/*.md</c>
/// asset, parsed and flattened by <see cref="AnalysisPlaybookSetBuilder"/>. A label resolves
/// by its normalized form against each playbook's key and aliases.
/// </summary>
public sealed class EmbeddedAnalysisPlaybookRegistry : IAnalysisPlaybookRegistry
{
    private const string ResourcePrefix = "Garneno.Agent.Analysis.Playbooks.";

    private readonly IReadOnlyDictionary<string, AnalysisPlaybook> _byKey;
    private readonly IReadOnlyDictionary<string, AnalysisPlaybook> _byAlias;

    public EmbeddedAnalysisPlaybookRegistry()
    {
        var assembly = typeof(EmbeddedAnalysisPlaybookRegistry).Assembly;
        var entries = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                && name.EndsWith(".md", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name => new PlaybookSetEntry(name[ResourcePrefix.Length..^".md".Length], ReadResource(assembly, name)))
            .ToList();
        var set = AnalysisPlaybookSetBuilder.Build(entries, PlaybookSetFailurePolicy.Throw);
        _byKey = set.ByKey;
        _byAlias = set.ByAlias;
    }

    public IReadOnlyCollection<string> RegisteredKeys => _byKey.Keys.ToList();

    public AnalysisPlaybook? GetByKey(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return _byKey.GetValueOrDefault(key);
    }

    public PlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.80)
    {
        ArgumentNullException.ThrowIfNull(detectorLabel);
        if (confidence < confidenceThreshold)
        {
            return new PlaybookResolution(null, string.Create(CultureInfo.InvariantCulture,
                $"below confidence {confidence:0.##}<{confidenceThreshold:0.##}"));
        }

        var normalized = Normalize(detectorLabel);
        return _byAlias.TryGetValue(normalized, out var playbook)
            ? new PlaybookResolution(playbook, "embedded: label match", PlaybookLayerKind.EmbeddedStatic)
            : new PlaybookResolution(null, "embedded: no match");
    }

    /// <summary>
    /// Lower-cases the label and folds every run of characters that are not letters or digits
    /// into one space, so "Cisco WLC-9800" and "cisco wlc 9800" compare equal.
    /// </summary>
    public static string Normalize(string label)
    {
        ArgumentNullException.ThrowIfNull(label);
        var sb = new StringBuilder(label.Length);
        var pendingSpace = false;
        foreach (var ch in label)
        {
            if (char.IsLetterOrDigit(ch))
            {
                if (pendingSpace && sb.Length > 0) sb.Append(' ');
                pendingSpace = false;
                sb.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                pendingSpace = true;
            }
        }
        return sb.ToString();
    }

    private static string ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
