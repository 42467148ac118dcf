using Garneno.Llm;
using Garneno.Llm.Attachments;

namespace Garneno.Privacy.Attachments;

/// <summary>
/// The one place image attachments get their redaction treatment — the attach-time
/// <c>AttachmentPreparer</c>. Preparing an image means decoding it with a native image library
/// (SkiaSharp) and painting into the pixel data before the message leaves the machine.
/// </summary>
public interface IAttachmentPreparer
{
    /// <summary>
    /// Pixel-redacts the image bytes (rectangles painted black), downscales to the tier's
    /// long-edge ceiling, and returns the prepared attachment. Throws
    /// <see cref="LlmAttachmentException"/> for unsupported media types, undecodable bytes,
    /// images over the per-edge ceiling, and any image still over the per-image limit after
    /// the downscale.
    /// <paramref name="longEdgeOverridePx"/>, when set, caps the tier's own long-edge ceiling
    /// for this one image. Null = the tier's normal cap.
    /// </summary>
    ChatAttachment PrepareImage(
        ReadOnlyMemory<byte> originalBytes,
        string fileName,
        string mediaType,
        IReadOnlyList<RedactionRectangle> redactions,
        ImageResolutionTier tier,
        int? longEdgeOverridePx = null);
}
