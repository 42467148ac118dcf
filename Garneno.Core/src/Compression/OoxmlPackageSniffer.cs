using System.IO.Compression;

namespace Garneno.Core.Compression;

/// <summary>The Office Open XML document a zip package holds.</summary>
public enum OoxmlDocumentKind
{
    None,
    Word,
    Excel,
    PowerPoint,
}

/// <summary>Tells an Office document (a zip whose first entry is <c>[Content_Types].xml</c>) from a plain zip archive.</summary>
public static class OoxmlPackageSniffer
{
    private const string ContentTypesEntry = "[Content_Types].xml";

    /// <summary>Whether the zip's first local header names <c>[Content_Types].xml</c>.</summary>
    public static bool HasContentTypesFirstEntry(ReadOnlySpan<byte> head)
    {
        // Local file header: signature, then the name length at offset 26 and the name at 30.
        if (head.Length < 30 || !head.StartsWith("PK\x03\x04"u8))
            return false;
        int nameLength = head[26] | (head[27] << 8);
        return nameLength == ContentTypesEntry.Length
            && head.Length >= 30 + nameLength
            && head.Slice(30, nameLength).SequenceEqual(System.Text.Encoding.ASCII.GetBytes(ContentTypesEntry));
    }

    /// <summary>The kind of Office document by its main part; <see cref="OoxmlDocumentKind.None"/> for any other zip or an unreadable one.</summary>
    public static Task<OoxmlDocumentKind> SniffKindAsync(string path, CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                switch (entry.FullName)
                {
                    case "word/document.xml": return OoxmlDocumentKind.Word;
                    case "xl/workbook.xml": return OoxmlDocumentKind.Excel;
                    case "ppt/presentation.xml": return OoxmlDocumentKind.PowerPoint;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable package is no Office document here.
        }

        return OoxmlDocumentKind.None;
    }, ct);
}
