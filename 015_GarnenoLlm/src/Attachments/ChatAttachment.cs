using System.Security.Cryptography;

namespace Garneno.Llm.Attachments;

/// <summary>
/// A file attached to a chat turn, in the form sent to the model: its bytes, media type and — for
/// an image — the prepared pixel size, the original size, the redactions painted on it and the
/// visual-token estimate.
/// </summary>
public sealed record ChatAttachment(
    AttachmentKind Kind,
    string FileName,
    string MediaType,
    ReadOnlyMemory<byte> Bytes)
{
    public long SizeBytes => Bytes.Length;
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public int OriginalPixelWidth { get; init; }
    public int OriginalPixelHeight { get; init; }
    public long OriginalSizeBytes { get; init; }
    public string? OriginalSha256 { get; init; }
    public int RedactionCount { get; init; }

    /// <summary>Estimated visual tokens the image costs (0 for non-images).</summary>
    public int VisualTokens => Kind == AttachmentKind.Image ? VisualTokenMath.ForDimensions(PixelWidth, PixelHeight) : 0;

    /// <summary>The attachment's text for a text file (UTF-8).</summary>
    public string Text => Kind == AttachmentKind.Text ? System.Text.Encoding.UTF8.GetString(Bytes.Span) : string.Empty;

    /// <summary>Lower-case hex SHA-256 of the bytes.</summary>
    public static string HashHex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static ChatAttachment PreparedImage(
        string fileName,
        string mediaType,
        byte[] encoded,
        int pixelWidth,
        int pixelHeight,
        int redactionCount,
        long originalSizeBytes,
        string originalSha256,
        int originalPixelWidth,
        int originalPixelHeight) =>
        new(AttachmentKind.Image, fileName, mediaType, encoded)
        {
            PixelWidth = pixelWidth,
            PixelHeight = pixelHeight,
            RedactionCount = redactionCount,
            OriginalSizeBytes = originalSizeBytes,
            OriginalSha256 = originalSha256,
            OriginalPixelWidth = originalPixelWidth,
            OriginalPixelHeight = originalPixelHeight,
        };

    public static ChatAttachment TextFile(string fileName, string text) =>
        new(AttachmentKind.Text, fileName, "text/plain", System.Text.Encoding.UTF8.GetBytes(text));
}

/// <summary>A rectangle painted black on the original image's pixel grid.</summary>
public sealed record RedactionRectangle(int X, int Y, int Width, int Height)
{
    /// <summary>False for an empty or inverted rectangle, which paints nothing.</summary>
    public bool IsMeaningful => Width > 0 && Height > 0;
}

/// <summary>Why an attachment was refused.</summary>
public enum AttachmentRejectionReason
{
    UnsupportedMediaType,
    ImageUndecodable,
    ImageTooLarge,
    ImageStillOversizedAfterResize,
}

/// <summary>The long-edge ceiling an image is downscaled to before it is sent.</summary>
public enum ImageResolutionTier
{
    Low,
    Standard,
    High,
}

public static class ImageResolutionTiers
{
    public static int LongEdgePx(ImageResolutionTier tier) => tier switch
    {
        ImageResolutionTier.Low => 768,
        ImageResolutionTier.High => 2576,
        _ => 1568,
    };
}

/// <summary>The limits the vision API sets on images.</summary>
public static class AttachmentLimits
{
    private static readonly string[] SupportedImageMediaTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    public static bool IsSupportedImageMediaType(string mediaType) =>
        SupportedImageMediaTypes.Contains(mediaType, StringComparer.OrdinalIgnoreCase);

    /// <summary>The base64 length of <paramref name="rawLength"/> bytes (padded).</summary>
    public static long Base64Length(long rawLength) => (rawLength + 2) / 3 * 4;
}

/// <summary>Visual-token arithmetic for images: about one token per 750 pixels.</summary>
public static class VisualTokenMath
{
    private const int PixelsPerToken = 750;

    public static int ForDimensions(int width, int height) =>
        width <= 0 || height <= 0 ? 0 : (int)Math.Ceiling((long)width * height / (double)PixelsPerToken);

    /// <summary>Scales (width, height) down so the long edge is at most <paramref name="longEdge"/>,
    /// keeping the aspect ratio; smaller images are kept as they are.</summary>
    public static (int Width, int Height) FitWithin(int width, int height, int longEdge)
    {
        var max = Math.Max(width, height);
        if (max <= longEdge || max <= 0)
        {
            return (width, height);
        }
        var scale = (double)longEdge / max;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
