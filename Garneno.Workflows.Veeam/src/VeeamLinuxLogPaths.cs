/*
 * Holds the Linux log directory and file-name wildcard patterns for each Veeam role; the proxy and
 * repository lists are identical, both naming the transport service logs.
 */
using System.Collections.Generic;

namespace Garneno.Workflows.Veeam;

internal static class VeeamLinuxLogPaths
{
    internal const string LogDirectory = "/var/log/VeeamBackup";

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
