/*
 * Describes one log file to open; pop-out viewer windows are de-duplicated by AbsolutePath,
 * ignoring case.
 */
namespace Garneno.App.Services;

public sealed record OpenLogFileRequest(
    string AbsolutePath,
    string DisplayName,
    Guid? SourceId,
    long ByteLength);
