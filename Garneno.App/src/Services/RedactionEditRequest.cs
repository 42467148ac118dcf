namespace Garneno.App.Services;

using Garneno.Llm.Attachments;

/// <summary>
/// Everything needed to open the redaction editor for one image: the prepared PNG bytes the canvas
/// draws and masks on, with their pixel dimensions, the original pixel dimensions for the reverse
/// mapping back to the original space, any rectangles already stored against that image, and whether
/// the editor opens read-only.
/// </summary>
public sealed record RedactionEditRequest(
    string FileName,
    ReadOnlyMemory<byte> PreparedBytes,
    int PreparedWidth,
    int PreparedHeight,
    int OriginalWidth,
    int OriginalHeight,
    IReadOnlyList<RedactionRectangle> Existing,
    bool IsReadOnly = false);
