namespace Garneno.Config;

/// <summary>
/// Derives the <see cref="ConfigProvenance"/> of a parsed document from the cheap
/// deploy-side signals PAN-CONFIGMODEL-001 named: the discriminated kind that
/// drives the capability matrix, and the operator's file name. The root element and document
/// shape already steer the capability matrix (a pushed <c>config.get</c> "physically cannot"
/// return a local <c>&lt;config&gt;</c>, xmlcore.md §18), so the kind is the primary signal;
/// the file name disambiguates the local-root kinds, whose Palo Alto element schema is
/// identical per address (xmlcore.md §10.2).
/// </summary>
public static class ConfigProvenanceInference
{
    /// <summary>
    /// The pushed kind always wins. Otherwise only the file name decides, and "merged-config" is
    /// checked before "running-config", so a name holding both counts as merged.
    /// </summary>
    public static ConfigProvenance Infer(PanConfigKind kind, string? fileName)
    {
        if (kind == PanConfigKind.PushedSharedPolicy)
        {
            return ConfigProvenance.PushedSharedPolicy;
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return ConfigProvenance.Unknown;
        }

        var name = fileName;
        // Both separators are handled, so Windows and Unix paths yield the bare file name and
        // directory names cannot match.
        var separator = name.AsSpan().LastIndexOfAny('/', '\\');

        if (separator >= 0)
        {
            name = name[(separator + 1)..];
        }

        if (name.Contains("merged-config", StringComparison.OrdinalIgnoreCase))
        {
            return ConfigProvenance.MergedConfig;
        }

        if (name.Contains("running-config", StringComparison.OrdinalIgnoreCase))
        {
            return ConfigProvenance.RunningConfig;
        }

        return ConfigProvenance.Unknown;
    }
}
