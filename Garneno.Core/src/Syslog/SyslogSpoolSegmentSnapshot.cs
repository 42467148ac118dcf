namespace Garneno.Core.Syslog;

/// <summary>
/// One segment file's path and the byte count the spool believes it holds, captured under the
/// spool's lock so the reviewer re-reads exactly the prefix that lock guards.
/// </summary>
/// <remarks>
/// An internal seam between <see cref="SyslogLineSpool"/> and the reviewer — the reviewer emits
/// lines, it doesn't own bytes on disk — and never shown to callers; the public surface is
/// <c>SyslogSpoolIntegrityResult</c>'s counts and paths.
/// </remarks>
public sealed record SyslogSpoolSegmentSnapshot(string Path, long Length);
