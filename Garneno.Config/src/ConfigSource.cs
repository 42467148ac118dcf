using System.Globalization;

namespace Garneno.Config;

/// <summary>One loaded configuration source in the session runtime (spec §5.8).</summary>
/// <param name="Id">Runtime session identifier.</param>
/// <param name="FilePath">File path or <c>running</c> sentinel.</param>
/// <param name="DisplayName">UI display name.</param>
/// <param name="Kind">Parsed discovery classification.</param>
/// <param name="Provenance">Operator-visible source grouping.</param>
/// <param name="Version">PAN-OS version from <c>devconfig/system/sw-version</c> when present.</param>
/// <param name="ByteLength">Wire size of the loaded payload.</param>
/// <param name="Footprint">Tree memory footprint from <see cref="ConfigMemoryEstimator"/>.</param>
/// <param name="Document">Parsed document (references scrubbed secrets when configured).</param>
public sealed record ConfigSource(
    Guid Id,
    string FilePath,
    string DisplayName,
    PanConfigKind Kind,
    ConfigProvenance Provenance,
    string? Version,
    long ByteLength,
    ConfigTreeFootprint Footprint,
    PanConfigDocument Document)
{
    /// <summary>True node count from the loaded tree.</summary>
    public int NodeCount => Footprint.NodeCount;

    /// <summary>Session-store memory proxy for this source.</summary>
    public long EstimatedMemoryBytes => Footprint.EstimatedBytes;

    /// <summary>Bytes reclaimed by secret scrubbing at load.</summary>
    public long ScrubbedControlBytes => Document.ScrubbedControlBytes;

    /// <summary>Label for the expand menu (e.g. "merged-config · PAN-OS 11.2.4").</summary>
    public string ProvenanceLabel => BuildProvenanceLabel();

    /// <summary>Optional capture instant derived from the root tree.</summary>
    public ConfigCaptureStamp? CaptureStamp { get; init; }

    /// <summary>Builds a source from a parsed document and source metadata.</summary>
    public static ConfigSource Create(
        Guid id,
        string filePath,
        string displayName,
        long byteLength,
        PanConfigDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        // Footprint is computed once at creation, so EstimatedMemoryBytes and NodeCount stay fixed
        // even if the tree is later inspected repeatedly.
        ConfigTreeFootprint footprint = ConfigMemoryEstimator.Estimate(document.Root);
        // Provenance uses both the parsed kind and the display name, so the same document under
        // another name can group differently.
        ConfigProvenance provenance = ConfigProvenanceInference.Infer(document.Kind, displayName);
        // The stamp may be null when no capture time can be derived; the label then omits that
        // segment.
        var stamp = ConfigCaptureStamp.TryDerive(document.Root, displayName);
        return new ConfigSource(
            id,
            filePath,
            displayName,
            document.Kind,
            provenance,
            document.Version,
            byteLength,
            footprint,
            document)
        {
            CaptureStamp = stamp
        };
    }

    private string BuildProvenanceLabel()
    {
        // An unrecognized provenance still reports pushed-shared-policy when the parsed Kind says
        // so, otherwise the generic "configuration".
        string branch = Provenance switch
        {
            ConfigProvenance.RunningConfig => "running-config",
            ConfigProvenance.MergedConfig => "merged-config",
            ConfigProvenance.PushedSharedPolicy => "pushed-shared-policy",
            _ => Kind == PanConfigKind.PushedSharedPolicy
                ? "pushed-shared-policy"
                : "configuration"
        };

        // Example: merged config with Version "11.2.4" and no stamp yields "merged-config · PAN-OS
        // 11.2.4"; a null or empty Version drops the PAN-OS part.
        string versioned = string.IsNullOrEmpty(Version)
            ? branch
            : string.Create(CultureInfo.InvariantCulture, $"{branch} · PAN-OS {Version}");

        // The stamp label is appended last, after the version, e.g. "running-config · PAN-OS
        // 11.2.4 · <stamp label>".
        if (CaptureStamp is { } stamp)
            return string.Create(CultureInfo.InvariantCulture, $"{versioned} · {stamp.Label}");
        return versioned;
    }
}
