/*
 * Declares a store exposing two string properties and a cancellable asynchronous clean, released
 * through IAsyncDisposable's DisposeAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.WindowsDump;

public interface ISymbolStore : IAsyncDisposable
{
    string SymbolPathValue { get; }

    string TempDirectory { get; }

    Task CleanAsync(CancellationToken ct = default);
}
