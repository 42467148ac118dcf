/*
 * Windows counterpart of the Linux paths: the data root has no drive letter, and the three pattern
 * lists match the Linux ones entry for entry.
 */
using System.Collections.Generic;

namespace Garneno.Workflows.Veeam;

internal static class VeeamLogPaths
{
    internal const string VeeamDataRoot = @"ProgramData\Veeam\Backup";

    internal static readonly IReadOnlyList<string> ServerLogPatterns = new[]
    {
        "Svc.VeeamBS.log",
        "Svc.VeeamBS.*.log",
        "Agent.*.log",
    };

    internal static readonly IReadOnlyList<string> ProxyLogPatterns = new[]
    {
        "Svc.VeeamTransport.log",
        "Svc.VeeamTransport.*.log",
    };

    internal static readonly IReadOnlyList<string> RepositoryLogPatterns = new[]
    {
        "Svc.VeeamTransport.log",
        "Svc.VeeamTransport.*.log",
    };
}
