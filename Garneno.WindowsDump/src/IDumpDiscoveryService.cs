/*
 * Declares one asynchronous call, needing no input besides an optional token, returning a
 * read-only DumpFileInfo list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.WindowsDump;

public interface IDumpDiscoveryService
{
    Task<IReadOnlyList<DumpFileInfo>> DiscoverAsync(CancellationToken ct = default);
}
