using Garneno.Core.EventLogs;
using Garneno.Core.Parsing;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Converts a native NetScaler trace (nstrace) to pcapng with Wireshark's <c>editcap</c>, into a
/// folder of its own under the temp folder, and checks that the result reads as a capture.
/// </summary>
public sealed partial class NetScalerTraceConverter : INetScalerTraceConverter
{
    private readonly IFormatDetector _formatDetector;
    private readonly ILogger<NetScalerTraceConverter> _logger;
    private readonly TimeProvider _time;
    private readonly IProcessRunner _runner;
    private readonly string _outputRoot;

    public NetScalerTraceConverter(
        IFormatDetector formatDetector,
        ILogger<NetScalerTraceConverter> logger,
        TimeProvider time,
        IProcessRunner? runner = null,
        string? outputRoot = null)
    {
        _formatDetector = formatDetector;
        _logger = logger;
        _time = time;
        _runner = runner ?? new ProcessRunner();
        _outputRoot = outputRoot ?? Path.Combine(Path.GetTempPath(), "garneno-netscaler");
    }

    public async Task<NetScalerConversionResult> ConvertAsync(string editcapPath, string tracePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(editcapPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(tracePath);
        if (!File.Exists(tracePath)) throw new NetScalerTraceConversionException($"The trace '{tracePath}' does not exist.");

        var folder = Path.Combine(_outputRoot, _time.GetUtcNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, Path.GetFileNameWithoutExtension(tracePath) + ".pcapng");
        var result = await _runner.RunAsync(editcapPath, ["-F", "pcapng", tracePath, output], ct).ConfigureAwait(false);
        if (result.ExitCode != 0 || !File.Exists(output))
        {
            LogConversionFailed(tracePath, result.ExitCode);
            throw new NetScalerTraceConversionException($"editcap could not convert '{Path.GetFileName(tracePath)}' (exit code {result.ExitCode}).");
        }

        var format = await _formatDetector.DetectAsync(output, ct).ConfigureAwait(false);
        if (!string.Equals(format, "pcap", StringComparison.Ordinal))
        {
            throw new NetScalerTraceConversionException($"editcap's output for '{Path.GetFileName(tracePath)}' is not a packet capture.");
        }

        return new NetScalerConversionResult(output, Path.GetFileName(tracePath));
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "editcap failed to convert {TracePath} (exit code {ExitCode})")]
    private partial void LogConversionFailed(string tracePath, int exitCode);
}
