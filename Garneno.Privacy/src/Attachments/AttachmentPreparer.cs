/*
 * Validates an image attachment, decodes it with SkiaSharp, paints redaction rectangles black onto
 * the full-resolution pixels, then downscales and re-encodes it into a ChatAttachment.
 * PrepareImage runs the steps in a fixed order: media-type check, hash of the untouched bytes,
 * decode, per-edge ceiling, redaction, cap and target size, resize and encode, then the
 * encoded-size limit. Each rejection is raised as LlmAttachmentException with a reason and a
 * message the user can act on. ApplyRedactions and ResizeAndEncode both work on the one decoded
 * bitmap, so redaction has to finish before resizing reads it.
 */
using System.Globalization;
using Garneno.Llm;
using Garneno.Llm.Attachments;
using SkiaSharp;

namespace Garneno.Privacy.Attachments;

/// <summary>
/// The real <see cref="IAttachmentPreparer"/>: decodes with SkiaSharp, paints redaction
/// rectangles black on the pixel data, downscales to the tier's long-edge ceiling, and
/// re-encodes as JPEG or WebP when the source was one of those, as PNG otherwise.
/// </summary>
public sealed class AttachmentPreparer : IAttachmentPreparer
{
    /// <summary>
    /// Quality on the 0–100 scale, passed to Encode whatever output format was chosen.
    /// </summary>
    private const int LossyQuality = 90;

    public ChatAttachment PrepareImage(
        ReadOnlyMemory<byte> originalBytes,
        string fileName,
        string mediaType,
        IReadOnlyList<RedactionRectangle> redactions,
        ImageResolutionTier tier,
        int? longEdgeOverridePx = null)
    {
        // Null or whitespace names throw before any decoding, but an empty redaction list is
        // allowed and paints nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        ArgumentNullException.ThrowIfNull(redactions);

        // This check runs before hashing or decoding, so bytes of an unsupported type never reach
        // SkiaSharp.
        if (!AttachmentLimits.IsSupportedImageMediaType(mediaType))
        {
            throw new LlmAttachmentException(
                AttachmentRejectionReason.UnsupportedMediaType, fileName,
                string.Create(CultureInfo.InvariantCulture, $"{fileName} is {mediaType}, which Claude's vision API doesn't accept. Supported image formats are PNG, JPEG, GIF, and WebP — convert the file and attach it again."));
        }

        // The hash covers the input bytes as given, before redaction, so the attachment records
        // the original's identity beside its length and dimensions.
        var originalSha256 = ChatAttachment.HashHex(originalBytes.Span);

        SKBitmap? decoded;
        // Two failure paths end in the same ImageUndecodable rejection: an ArgumentException
        // thrown by Decode here, or a null result handled below.
        try
        {
            decoded = SKBitmap.Decode(originalBytes.Span);
        }
        catch (ArgumentException ex)
        {
            throw new LlmAttachmentException(
                AttachmentRejectionReason.ImageUndecodable, fileName,
                UndecodableMessage(fileName, mediaType), ex);
        }

        // The using disposes the native bitmap when the method returns.
        using var bitmap = decoded ?? throw new LlmAttachmentException(
            AttachmentRejectionReason.ImageUndecodable, fileName,
            UndecodableMessage(fileName, mediaType));

        // The per-edge ceiling. Oversized images are rejected rather than silently downscaled.
        const int MaxEdgePx = 8000;
        // Checked against the decoded dimensions. For example, 8001×600 is rejected while
        // 8000×8000 passes.
        if (bitmap.Width > MaxEdgePx || bitmap.Height > MaxEdgePx)
        {
            throw new LlmAttachmentException(
                AttachmentRejectionReason.ImageTooLarge, fileName,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{fileName} is {bitmap.Width}×{bitmap.Height} px. The documented ceiling is {MaxEdgePx} px on either edge — crop or resize the image and attach it again."));
        }

        // Redact the ORIGINAL's pixel grid (the caller computed rects against it), THEN downscale.
        var redactedRegionCount = ApplyRedactions(bitmap, redactions);

        // The override can only lower the cap. With a tier cap of 2000, an override of 1000 gives
        // 1000, while an override of 3000 leaves 2000.
        var longEdgeCap = longEdgeOverridePx is null
            ? ImageResolutionTiers.LongEdgePx(tier)
            : Math.Min(ImageResolutionTiers.LongEdgePx(tier), longEdgeOverridePx.Value);

        // Redaction paints in place without resizing, so these are still the original dimensions.
        var (targetWidth, targetHeight) = VisualTokenMath.FitWithin(
            bitmap.Width, bitmap.Height, longEdgeCap);
        var encodeFormat = EncodeFormatFor(mediaType);
        // The returned media type follows the encode format, not the input, so a GIF comes back
        // labelled image/png.
        var effectiveMediaType = MediaTypeFor(encodeFormat);

        var encoded = ResizeAndEncode(
            bitmap, targetWidth, targetHeight, encodeFormat, fileName);

        // The limit applies to the base64 length, not the raw bytes: 10 × 1024 × 1024 =
        // 10,485,760.
        const long MaxEncodedBase64Bytes = 10L * 1024 * 1024;
        const long BytesPerMegabyte = 1024 * 1024;
        var base64Length = AttachmentLimits.Base64Length(encoded.Length);
        // The message uses integer division, so an 11.9 MB payload is reported as 11 MB.
        if (base64Length > MaxEncodedBase64Bytes)
        {
            throw new LlmAttachmentException(
                AttachmentRejectionReason.ImageStillOversizedAfterResize, fileName,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{fileName} is still {base64Length / BytesPerMegabyte} MB encoded after downscaling to {targetWidth}×{targetHeight} px, over the {MaxEncodedBase64Bytes / BytesPerMegabyte} MB per-image limit. Crop to the region you want analysed and attach that instead."));
        }

        // bitmap.Width and Height are still the original's, because resizing produced a separate
        // bitmap.
        return ChatAttachment.PreparedImage(
            fileName, effectiveMediaType, encoded, targetWidth, targetHeight,
            redactedRegionCount, originalBytes.Length, originalSha256,
            bitmap.Width, bitmap.Height);
    }

    private static string UndecodableMessage(string fileName, string mediaType) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{fileName} is labelled {mediaType} but its contents didn't decode as an image. The file may be truncated, corrupt, or have the wrong extension.");

    /// <summary>
    /// Paints each meaningful rectangle, clamped to the bitmap, solid black on the pixel grid
    /// and returns how many rectangles were painted.
    /// </summary>
    private static int ApplyRedactions(
        SKBitmap bitmap, IReadOnlyList<RedactionRectangle> redactions)
    {
        // With an empty list, no canvas is created.
        if (redactions.Count == 0) return 0;

        var paintedCount = 0;
        // The canvas draws straight into the bitmap's own pixel memory.
        using var canvas = new SKCanvas(bitmap);
        // Src blending without antialiasing replaces every covered pixel with opaque black and
        // leaves no partly blended edge pixels.
        using var black = new SKPaint
        {
            Color = SKColors.Black, Style = SKPaintStyle.Fill,
            BlendMode = SKBlendMode.Src, IsAntialias = false,
        };
        foreach (var rectangle in redactions)
        {
            if (!rectangle.IsMeaningful) continue;

            // Corners are clamped separately. On a 100-px-wide bitmap, X = -10 and Width = 30 give
            // x1 = 0 and x2 = 20.
            var x1 = Math.Clamp(rectangle.X, 0, bitmap.Width);
            var y1 = Math.Clamp(rectangle.Y, 0, bitmap.Height);
            var x2 = Math.Clamp(rectangle.X + rectangle.Width, 0, bitmap.Width);
            var y2 = Math.Clamp(rectangle.Y + rectangle.Height, 0, bitmap.Height);
            // A rectangle lying wholly outside the bitmap collapses here. For example, X = 150
            // clamps both edges to 100 and is skipped.
            if (x2 <= x1 || y2 <= y1) continue;

            canvas.DrawRect(SKRect.Create(x1, y1, x2 - x1, y2 - y1), black);
            // Only rectangles actually drawn after clamping are counted.
            paintedCount++;
        }
        // Flushing before the canvas is disposed ensures the black fills are in the pixels before
        // resizing or encoding reads them.
        canvas.Flush();

        return paintedCount;
    }

    private static byte[] ResizeAndEncode(
        SKBitmap source, int targetWidth, int targetHeight, SKEncodedImageFormat format, string fileName)
    {
        // When the target size equals the source size, no copy is made and the source is encoded
        // directly. A failed resize is reported as ImageUndecodable.
        using var resized = targetWidth != source.Width || targetHeight != source.Height
            ? source.Resize(
                new SKImageInfo(targetWidth, targetHeight, source.ColorType, source.AlphaType),
                // Mitchell-Netravali cubic resampling: SkiaSharp 2.88's High filter quality.
                SKFilterQuality.High)
                ?? throw new LlmAttachmentException(
                    AttachmentRejectionReason.ImageUndecodable, fileName,
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{fileName} could not be resized to {targetWidth}×{targetHeight} px for sending."))
            : null;

        using var data = (resized ?? source).Encode(format, LossyQuality)
            ?? throw new LlmAttachmentException(
                AttachmentRejectionReason.ImageUndecodable, fileName,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{fileName} could not be re-encoded as {format} for sending."));
        // The bytes are copied out before the SKData is disposed at the end of the method.
        return data.ToArray();
    }

    /// <summary>
    /// Matching is case-insensitive, so "IMAGE/JPEG" also selects JPEG.
    /// </summary>
    private static SKEncodedImageFormat EncodeFormatFor(string mediaType) =>
        // Anything other than JPEG or WebP, GIF included, is re-encoded as PNG.
        mediaType.ToLowerInvariant() switch
        {
            "image/jpeg" => SKEncodedImageFormat.Jpeg,
            "image/webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };

    /// <summary>
    /// The inverse of EncodeFormatFor. PNG is the fallback for every other format.
    /// </summary>
    private static string MediaTypeFor(SKEncodedImageFormat format) => format switch
    {
        SKEncodedImageFormat.Jpeg => "image/jpeg",
        SKEncodedImageFormat.Webp => "image/webp",
        _ => "image/png",
    };
}
