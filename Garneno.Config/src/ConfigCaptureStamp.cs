using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.Config;

/// <summary>When a configuration was captured, and where that instant was read from.</summary>
public sealed partial record ConfigCaptureStamp(DateTimeOffset CapturedAt, ConfigCaptureStampSource Source)
{
    private static readonly string[] AttributeFormats =
    [
        "yyyy/MM/dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
    ];

    /// <summary>Label for the provenance line, e.g. "captured 2024-05-01 10:22 UTC (file name)".</summary>
    public string Label => string.Create(
        CultureInfo.InvariantCulture,
        $"captured {CapturedAt.UtcDateTime:yyyy-MM-dd HH:mm} UTC{(Source == ConfigCaptureStampSource.FileName ? " (file name)" : string.Empty)}");

    /// <summary>
    /// The root's <c>time</c> attribute wins; else a <c>yyyy-MM-dd[_HH-mm[-ss]]</c> (or compact
    /// <c>yyyyMMdd[_HHmm[ss]]</c>) stamp in the file name. Times without a zone are read as UTC.
    /// Null when neither gives a valid instant.
    /// </summary>
    public static ConfigCaptureStamp? TryDerive(ConfigNode root, string? fileName)
    {
        ArgumentNullException.ThrowIfNull(root);

        if (root.Attribute("time") is { } time
            && DateTimeOffset.TryParseExact(time, AttributeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var fromAttribute))
        {
            return new ConfigCaptureStamp(fromAttribute, ConfigCaptureStampSource.DocumentAttribute);
        }

        if (string.IsNullOrEmpty(fileName) || FileNameStamp().Match(Path.GetFileName(fileName)) is not { Success: true } match)
        {
            return null;
        }

        int Part(string name) => match.Groups[name].Success
            ? int.Parse(match.Groups[name].Value, CultureInfo.InvariantCulture)
            : 0;

        try
        {
            return new ConfigCaptureStamp(
                new DateTimeOffset(Part("y"), Part("mo"), Part("d"), Part("h"), Part("mi"), Part("s"), TimeSpan.Zero),
                ConfigCaptureStampSource.FileName);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Digits that look like a date but name none, such as month 13.
            return null;
        }
    }

    [GeneratedRegex(@"(?<!\d)(?<y>(?:19|20)\d\d)-?(?<mo>\d\d)-?(?<d>\d\d)(?:[_T ](?<h>\d\d)[-:.]?(?<mi>\d\d)(?:[-:.]?(?<s>\d\d))?)?(?!\d)")]
    private static partial Regex FileNameStamp();
}
