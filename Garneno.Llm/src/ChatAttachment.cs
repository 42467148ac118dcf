using System.Security.Cryptography;
using Garneno.Llm.Attachments;

namespace Garneno.Llm;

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
