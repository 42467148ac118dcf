namespace Garneno.App.Diagnostics;

/// <summary>The registry of the diagnostics buffers' live byte sizes (audit mirror, log ring,
/// panels' rows…) that the status bar's memory gauge adds up.</summary>
public interface IDiagnosticsBufferAccounting
{
    /// <summary>The sum of every registered provider's bytes.</summary>
    long TotalBytes { get; }

    /// <summary>Registers (or replaces) the provider of <paramref name="name"/>'s byte size.</summary>
    void Register(string name, Func<long> bytesProvider);
}
