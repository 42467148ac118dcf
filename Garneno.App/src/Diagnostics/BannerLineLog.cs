using Microsoft.Extensions.Logging;

namespace Garneno.App.Diagnostics;

/// <summary>The log message that carries one line of the diagnostic banner.</summary>
internal static partial class BannerLineLog
{
    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "{Line}")]
    public static partial void LogBannerLine(ILogger logger, string line);
}
