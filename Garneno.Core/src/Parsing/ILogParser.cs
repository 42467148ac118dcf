using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Turns one file into <see cref="LogLine"/>s. <see cref="FormatToken"/> names the format it reads
/// and is the key <see cref="IParserRegistry"/> finds it by.
/// </summary>
public interface ILogParser
{
    string FormatToken { get; }

    IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A parser whose files carry naive local timestamps; the overload reads them in
/// <paramref name="assumedZone"/> instead of the default.
/// </summary>
public interface ITimezoneAwareParser : ILogParser
{
    IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, TimeZoneInfo assumedZone,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// A parser that reports what it could not read into a <see cref="ParseWarningCollector"/> rather than
/// failing the load.
/// </summary>
public interface IWarningEmittingParser : ILogParser
{
    IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, ParseWarningCollector warnings,
        CancellationToken cancellationToken = default);
}

public interface IParserRegistry
{
    IReadOnlyCollection<string> RegisteredFormats { get; }

    ILogParser? GetParser(string formatToken);
}
