namespace Garneno.Llm.Orchestration;

/// <summary>What reading an image from the clipboard gave.</summary>
public enum ClipboardImageStatus
{
    Image,
    NoImage,
    Unsupported,
    Failed,
}

/// <summary>
/// The result of reading an image from the clipboard: the image's bytes, media type and a file
/// name, or why there is none (<see cref="Detail"/> names the unsupported formats or the error).
/// </summary>
public sealed record ClipboardImageResult(
    ClipboardImageStatus Status,
    byte[]? Bytes = null,
    string? MediaType = null,
    string? FileName = null,
    string? Detail = null)
{
    public static ClipboardImageResult NoImage { get; } = new(ClipboardImageStatus.NoImage);

    public bool HasImage => Status == ClipboardImageStatus.Image;

    public static ClipboardImageResult Image(byte[] bytes, string mediaType, string fileName) =>
        new(ClipboardImageStatus.Image, bytes, mediaType, fileName);

    public static ClipboardImageResult Unsupported(string formats) => new(ClipboardImageStatus.Unsupported, Detail: formats);

    public static ClipboardImageResult Failed(string error) => new(ClipboardImageStatus.Failed, Detail: error);
}
