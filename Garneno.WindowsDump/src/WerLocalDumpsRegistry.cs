using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Garneno.WindowsDump;

/// <summary>
/// Reads Windows Error Reporting LocalDumps policy in a machine and user hive aware way.
/// </summary>
/// <remarks>
/// The values are paths, never secrets.
/// </remarks>
internal static class WerLocalDumpsRegistry
{
    internal const string LocalDumpsSubKey =
        @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    internal const string DumpFolderValueName = "DumpFolder";

    /// <summary>
    /// Returns normalized non-default DumpFolder values from HKLM then HKCU.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static IReadOnlyList<string> ReadConfiguredFolders(string defaultCrashDumpsDirectory) =>
        NormalizeConfiguredFolders(
        [
            ReadDumpFolderValue($@"HKEY_LOCAL_MACHINE\{LocalDumpsSubKey}"),
            ReadDumpFolderValue($@"HKEY_CURRENT_USER\{LocalDumpsSubKey}")
        ],
        defaultCrashDumpsDirectory);

    /// <summary>
    /// Trims, expands, and deduplicates a hive-ordered value list, removing trailing separators.
    /// </summary>
    /// <param name="configuredValues">Registry-derived values in precedence order.</param>
    /// <param name="defaultCrashDumpsDirectory">Default CrashDumps directory; omitted from the result.</param>
    /// <returns>Custom folders that may exist beside the default CrashDumps directory.</returns>
    internal static IReadOnlyList<string> NormalizeConfiguredFolders(
        IEnumerable<string?> configuredValues,
        string defaultCrashDumpsDirectory)
    {
        ArgumentNullException.ThrowIfNull(configuredValues);
        ArgumentNullException.ThrowIfNull(defaultCrashDumpsDirectory);

        string normalizedDefault = TrimTrailingSeparators(defaultCrashDumpsDirectory);
        List<string> normalizedFolders = [];
        foreach (string? raw in configuredValues)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Trimming happens before expansion so padded values such as " %LOCALAPPDATA%\Dumps "
            // expand correctly.
            string expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
            // Trailing separators are removed so "C:\Dumps\" and "C:\Dumps" compare equal during
            // deduplication.
            string normalized = TrimTrailingSeparators(expanded);
            // A value of only separators, such as "\\", trims to empty and is skipped.
            if (normalized.Length == 0 ||
                string.Equals(normalized, normalizedDefault, StringComparison.OrdinalIgnoreCase) ||
                normalizedFolders.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            normalizedFolders.Add(normalized);
        }

        return normalizedFolders;
    }

    /// <summary>
    /// Reads DumpFolder from one registry key, returning <see langword="null"/> when it is missing or unreadable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? ReadDumpFolderValue(string keyName)
    {
        // Registry.GetValue can throw SecurityException, IOException, or UnauthorizedAccessException when the
        // hive is unavailable. Treat each configured location as
        // best-effort metadata and let the caller continue with the default folder.
        try
        {
            // A missing key or a non-string value such as REG_DWORD yields null and is treated as
            // unset.
            return Registry.GetValue(keyName, DumpFolderValueName, null) as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or
            System.IO.IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only trailing separators are removed; a root like "C:\" becomes "C:", which is relative to
    /// the drive's current directory.
    /// </summary>
    private static string TrimTrailingSeparators(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
