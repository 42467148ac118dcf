namespace Garneno.App;

/// <summary>
/// Where the built-in syslog receiver keeps its spool.
/// </summary>
public sealed record SyslogSpoolOptions(string RootDirectory);
