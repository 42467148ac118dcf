namespace Garneno.Core.Diagnostics;

/// <summary>One archive a load request expanded, and how many files it yielded.</summary>
public sealed record ArchiveExpansionRecord(string ArchivePath, int MemberCount);
