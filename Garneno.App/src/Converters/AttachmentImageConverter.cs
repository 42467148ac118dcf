using System;
using System.Globalization;
using System.IO;

using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

using Garneno.Llm;

namespace Garneno.App.Converters;

/// <summary>
/// Converts a <see cref="ReadOnlyMemory{T}"/> of image bytes (or a <see cref="ChatAttachment"/>
/// whose kind is Image) into an Avalonia <see cref="Bitmap"/> for the chat-invocation
/// dialog's per-attachment <c>Image</c> control. Returns null when the value isn't an image — so the
/// same template can handle non-image attachments without the inline preview pane showing a broken
/// image. Transient decode failures (corrupt bytes) return null as well; the dialog still displays
/// the attachment title via the row label.
/// </summary>
public sealed class AttachmentImageConverter : IValueConverter
{
    public static AttachmentImageConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A ChatAttachment of any other kind falls to the empty case and yields no image.
        ReadOnlyMemory<byte> bytes = value switch
        {
            ChatAttachment { Kind: AttachmentKind.Image } a => a.Bytes,
            ReadOnlyMemory<byte> rom => rom,
            byte[] arr => arr,
            _ => ReadOnlyMemory<byte>.Empty,
        };
        if (bytes.IsEmpty) return null;

        try
        {
            using MemoryStream memory = new(bytes.ToArray(), writable: false);
            return new Bitmap(memory);
        }
        catch (Exception ex) when (ex is not StackOverflowException && ex is not OutOfMemoryException)
        {
            // A corrupt / unsupported image blob simply renders without a thumbnail; the row still
            // shows the attachment title. Avalonia can give a decode failure as System.IO.IOException
            // too, hence the blanket catch. Genuine faults (StackOverflow / OutOfMemory) are let
            // propagate so diagnostics aren't lost.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException("AttachmentImageConverter is one-way.");
    }
}
