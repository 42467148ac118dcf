namespace Garneno.App.Operations;

/// <summary>An archive entry or file that was not loaded: its path inside the archive, why,
/// its size, and where it was extracted to when it was (null otherwise).</summary>
public sealed record SkippedFile(string RelativePath, SkipReason Reason, long SizeBytes, string? ExtractedPath);

/// <summary>Why a skipped text file was loaded after all (see <see cref="AdmittedFile"/>).</summary>
public enum AdmissionReason
{
    XmlWithoutConfigRootAsText,
    EdlTextList,
    TextByContent,
}
