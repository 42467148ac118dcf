using Garneno.Core.ArchiveSafety;

namespace Garneno.Workflows.GlobalProtect;

/// <summary>An archive entry the extractor did not write, and why.</summary>
public sealed record TsfExtractionDrop(string RelativePath, TsfExtractionDropReason Reason, long SizeBytes)
{
    public string? Detail { get; init; }

    /// <summary>The other entry involved, e.g. the one whose name this entry collides with.</summary>
    public string? RelatedPath { get; init; }
}
