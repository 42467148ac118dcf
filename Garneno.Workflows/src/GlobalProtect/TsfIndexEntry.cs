namespace Garneno.Workflows.GlobalProtect;

/// <summary>One file written out of a tech-support archive: its path in the archive and on disk.</summary>
public sealed record TsfIndexEntry(string RelativePath, string ExtractedPath, long SizeBytes, DateTimeOffset LastWriteUtc);
