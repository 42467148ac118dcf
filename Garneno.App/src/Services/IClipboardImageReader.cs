using Garneno.Llm.Orchestration;

namespace Garneno.App.Services;

/// <summary>Reads image content from the clipboard for the composer paste pipeline.</summary>
public interface IClipboardImageReader
{
    /// <summary>
    /// A Failed result must stay distinct from NoImage, so the paste is swallowed instead of
    /// falling through to text.
    /// </summary>
    Task<ClipboardImageResult> TryReadImageAsync(CancellationToken cancellationToken = default);
}
