using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm.Models;

/// <summary>
/// One row of the model registry: the merged entry, where it mainly came from, every source that
/// contributed a value, and whether it is the newest of its family.
/// </summary>
public sealed record RegisteredModel(
    ModelEntry Entry,
    ModelProvenance Provenance,
    IReadOnlyList<ModelProvenance> ProvenanceChain,
    bool IsLatestInFamily);

/// <summary>
/// Model families and versions from ids: "claude-opus-4-8" is family "claude-opus", version 4.8;
/// "gemini-2.5-pro" is family "gemini-pro", version 2.5. A date suffix counts as the last version part.
/// </summary>
public static class ModelFamily
{
    public static string FamilyOf(string modelId) =>
        string.Join('-', Segments(modelId).Where(s => !IsNumeric(s)));

    public static IReadOnlyList<long> VersionOf(string modelId) =>
        Segments(modelId)
            .Where(IsNumeric)
            .SelectMany(s => s.Split('.', StringSplitOptions.RemoveEmptyEntries))
            .Select(long.Parse)
            .ToList();

    /// <summary>Compares part by part; when one is a prefix of the other, the longer is newer.</summary>
    public static int CompareVersions(IReadOnlyList<long> left, IReadOnlyList<long> right)
    {
        for (var i = 0; i < Math.Min(left.Count, right.Count); i++)
        {
            var c = left[i].CompareTo(right[i]);
            if (c != 0)
            {
                return c;
            }
        }
        return left.Count.CompareTo(right.Count);
    }

    private static string[] Segments(string modelId) =>
        ModelIdConventions.ToWireId(modelId ?? string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries);

    private static bool IsNumeric(string segment) =>
        segment.Length is > 0 and <= 18 && segment.All(c => char.IsAsciiDigit(c) || c == '.') && char.IsAsciiDigit(segment[0]);
}
