using Garneno.Core.Models;

namespace Garneno.Core.Sessions;

/// <summary>
/// Drain-style template mining: a line's tokens (split on white space, any token holding a digit
/// masked as <c>&lt;*&gt;</c>) join the cluster of the same length and first token whose template
/// shares at least <see cref="SimilarityThreshold"/> of its tokens; the positions where they differ
/// become <c>&lt;*&gt;</c>. Otherwise the line starts a new template. Ids are stable for the session.
/// </summary>
internal sealed class TemplateMiner
{
    internal const string Wildcard = "<*>";
    private const double SimilarityThreshold = 0.5;
    private const int MaxSamples = 3;

    private readonly Dictionary<(int Length, string First), List<Cluster>> _groups = new();
    private readonly List<Cluster> _clusters = [];

    private sealed class Cluster(int id, string[] tokens)
    {
        public int Id { get; } = id;
        public string[] Tokens { get; } = tokens;
        public int Count { get; set; }
        public List<LineRef> Samples { get; } = [];
        public Severity? Severity { get; set; }
        public HashSet<Guid> SourceIds { get; } = [];
    }

    /// <summary>Assigns the line to a template and returns the template id.</summary>
    public int Add(LogLine line)
    {
        var tokens = line.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            if (tokens[i].Any(char.IsAsciiDigit)) tokens[i] = Wildcard;
        }

        var key = (tokens.Length, tokens.Length > 0 ? tokens[0] : string.Empty);
        if (!_groups.TryGetValue(key, out var group))
        {
            _groups[key] = group = [];
        }

        var cluster = group.FirstOrDefault(c => Similarity(c.Tokens, tokens) >= SimilarityThreshold);
        if (cluster is null)
        {
            cluster = new Cluster(_clusters.Count + 1, tokens);
            group.Add(cluster);
            _clusters.Add(cluster);
        }
        else
        {
            for (var i = 0; i < tokens.Length; i++)
            {
                if (cluster.Tokens[i] != tokens[i]) cluster.Tokens[i] = Wildcard;
            }
        }

        cluster.Count++;
        if (cluster.Samples.Count < MaxSamples) cluster.Samples.Add(line.Ref);
        if (line.Severity is { } severity && (cluster.Severity is null || severity > cluster.Severity)) cluster.Severity = severity;
        cluster.SourceIds.Add(line.Ref.SourceId);
        return cluster.Id;
    }

    public IReadOnlyList<Template> Snapshot() =>
        [.. _clusters.Select(c => new Template(c.Id, string.Join(' ', c.Tokens), c.Count, [.. c.Samples], c.Severity,
            new HashSet<Guid>(c.SourceIds)))];

    private static double Similarity(string[] template, string[] tokens)
    {
        if (tokens.Length == 0) return 1.0;
        var same = 0;
        for (var i = 0; i < tokens.Length; i++)
        {
            if (template[i] == tokens[i] || template[i] == Wildcard) same++;
        }
        return (double)same / tokens.Length;
    }
}
