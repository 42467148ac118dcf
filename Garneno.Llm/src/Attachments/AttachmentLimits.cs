namespace Garneno.Llm.Attachments;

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
