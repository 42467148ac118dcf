using System.Xml;

namespace Garneno.Config;

/// <summary>
/// Recognises whether a config-schema XML document is a local
/// <see cref="PanConfigKind.Configuration"/> or a management
/// <see cref="PanConfigKind.PushedSharedPolicy"/> payload — the cheap variant check
/// PAN-CONFIGMODEL-001 named (device-config-xml.md §4.1).
/// </summary>
/// <remarks>
/// <para>
/// The sniff reads only the document's first element and never raises. A payload whose
/// root names neither variant yields <c>null</c>; the caller downgrades that to Unknown
/// provenance and the pan.config.parse-unknown finding — exactly the deploy-side rule
/// device-config-xml.md §4.2 and pan-config-semantics.md §5.2 fix for an unrecognised root
/// ("blind surface, forbidden absence findings"). An unreadable stream yields the same
/// <c>null</c> rather than an exception: the model must never throw on input, and the
/// subsequent full parse surfaces the actual <see cref="PanConfigParseException"/>.
/// </para>
/// <para>
/// The sniff is bounded by <see cref="SniffByteBudget"/>: past the prologue and the root
/// element's first children, the verdict has been made, so a pathological container cannot
/// keep the reader busy beyond the budget. The applied Palo Alto filter is reused so a stray
/// control byte cannot fail the bounded read before the root has been determined.
/// </para>
/// </remarks>
public static class ConfigRootSniffer
{
    /// <summary>Bytes examined before the sniff gives up and returns <c>null</c>. Well past any prologue.</summary>
    private const long SniffByteBudget = 512L * 1024L;

    internal static readonly XmlReaderSettings SniffSettings = new()
    {
        Async = true,
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
        CloseInput = false,
        ConformanceLevel = ConformanceLevel.Document,
        MaxCharactersFromEntities = 1024
    };

    public static async Task<PanConfigKind?> SniffAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The budget wraps the raw stream before scrubbing, so the 512 KiB cap counts input bytes.
        // The caller's stream is left open because CloseInput is false.
        var scrub = new XmlControlByteScrubStream(new BoundedReadStream(stream, SniffByteBudget));
        using var reader = XmlReader.Create(scrub, SniffSettings);

        try
        {
            // Only the first element decides; comments, processing instructions and whitespace are
            // ignored before it.
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // Names are compared exactly, so a prefixed or differently cased root yields null.
                return reader.Name switch
                {
                    "config" => PanConfigKind.Configuration,
                    "policy" => PanConfigKind.PushedSharedPolicy,
                    _ => null
                };
            }
        }
        catch (Exception exception) when (exception is XmlException or PanConfigParseException)
        {
            // Malformed XML, a prohibited DTD, or input cut off by the budget before any element
            // all give null instead of throwing. Cancellation still throws.
            return null;
        }

        return null;
    }

    public static async Task<PanConfigKind?> SniffFileAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);

            return await SniffAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file also gives null, in line with the no-throw sniff.
            return null;
        }
    }
}
