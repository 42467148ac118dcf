using Microsoft.Extensions.Logging;

namespace Garneno.App.Logging;

/// <summary>A logger provider that writes to a file and can push what it buffered to disk on
/// request (the diagnostic banner and the crash writer flush every one of them).</summary>
public interface IFlushableLoggerProvider : ILoggerProvider
{
    void Flush();
}
