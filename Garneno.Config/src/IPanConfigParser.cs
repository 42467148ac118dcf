using System.Runtime.CompilerServices;

namespace Garneno.Config;

/// <summary>
/// Envelope parser for PAN-OS XML configurations and Panorama pushed shared-policy XML. Exists so
/// the storage/parser decision stays swappable without rewriting callers: any parser is just an
/// implementation of this one interface.
/// </summary>
public interface IPanConfigParser
{
    /// <summary>
    /// Parses a PAN-OS XML config. Throws PanConfigParseException on any structural problem; never
    /// returns a partially-built document.
    /// </summary>
    Task<PanConfigDocument> ParseAsync(
        Stream stream,
        PanConfigParserOptions? options = null,
        CancellationToken ct = default);
}
