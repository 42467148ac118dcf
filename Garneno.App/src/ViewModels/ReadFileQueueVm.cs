using System;

namespace Garneno.App.ViewModels;

/// <summary>
/// One entry in the Read-Only Agent's file queue. Display-only:
/// it shows the operator which files are queued and why a file
/// is skipped.
/// </summary>
public sealed record ReadFileItem(
    string DisplayName,
    string AbsolutePath,
    Guid? SourceId,
    long ByteLength,
    bool IsBinary,
    string? SkipReason)
{
    /// <summary>
    /// Readability depends only on SkipReason being null.
    /// </summary>
    public bool IsReadable => SkipReason is null;

    public string ChipLabel =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"📄 {DisplayName}");

    /// <summary>
    /// A skipped file shows why it is skipped in place of its path.
    /// </summary>
    public string SecondaryLine =>
        SkipReason ?? AbsolutePath;

    /// <summary>
    /// Rows for files that are not skipped read "readable" instead of an empty reason, so the skip
    /// summary always shows a status for every queued file.
    /// </summary>
    public string SkipRow =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DisplayName} — {SkipReason ?? "readable"}");
}

/// <summary>
/// Raised when the operator activates a listed line of a queued file.
/// </summary>
public sealed class ReadFileLineRequestedEventArgs(
    string absolutePath,
    string displayName,
    long ordinal) : EventArgs
{
    public string AbsolutePath { get; } = absolutePath;
    public string DisplayName { get; } = displayName;
    public long Ordinal { get; } = ordinal;
}
