namespace Garneno.Workflows.GlobalProtect;

/// <summary>Where an extraction stands: the entry being written and how much of the archive has been read.</summary>
public sealed record TsfExtractProgress(string CurrentEntry, long ArchiveBytesRead, long ArchiveBytesTotal, int FilesExtracted);
