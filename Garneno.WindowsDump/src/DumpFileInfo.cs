namespace Garneno.WindowsDump;

/// <summary>One dump file found on disk or browsed to.</summary>
public sealed record DumpFileInfo(string FilePath, DumpKind Kind, long ByteLength, DateTimeOffset LastWriteUtc);
