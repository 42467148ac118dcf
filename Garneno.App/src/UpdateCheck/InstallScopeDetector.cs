namespace Garneno.App.UpdateCheck;

/// <summary>
/// Classifies the running executable's install scope by where it
/// lives. Pure path classifier — no registry queries, no environment
/// lookups, no Velopack dependency.
/// </summary>
/// <remarks>
/// <para>
/// Decision tree, evaluated in order:
/// </para>
/// <list type="number">
/// <item><description>Empty exe path → <see cref="InstallScope.Unknown"/>.
/// </description></item>
/// <item><description>Prefix match against <c>%ProgramFiles%</c> or
/// <c>%ProgramFiles(x86)%</c> → <see cref="InstallScope.Machine"/>.
/// </description></item>
/// <item><description>Prefix match against <c>%LOCALAPPDATA%</c>
/// → <see cref="InstallScope.User"/>.</description></item>
/// <item><description>Anything else (dev workspace, mounted drive,
/// CI agent <c>_work</c> directory) → <see cref="InstallScope.Unknown"/>.
/// </description></item>
/// </list>
/// <para>
/// The classifier deliberately does NOT default to
/// <see cref="InstallScope.Machine"/> when nothing else matches.
/// </para>
/// </remarks>
internal static class InstallScopeDetector
{
    /// <summary>
    /// Classify an explicit <paramref name="exePath"/> against an
    /// explicit set of root paths. Pure function with no environment
    /// dependency, so every boundary case (whitespace inputs, UNC +
    /// mounted-drive paths, CI-agent <c>_work</c> directories,
    /// prefix-overlap confusables such as <c>C:\Program FilesX</c>)
    /// can be driven directly.
    /// </summary>
    public static InstallScope DetectScope(
        string exePath,
        string programFiles,
        string programFilesX86,
        string localAppData)
    {
        // Whitespace-only paths are Unknown as well, and never reach the prefix checks.
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return InstallScope.Unknown;
        }

        // Machine roots are tested first, so an exe path that sits under both a Program Files root
        // and the local app-data root counts as Machine.
        if (IsUnder(exePath, programFiles) || IsUnder(exePath, programFilesX86))
        {
            return InstallScope.Machine;
        }

        if (IsUnder(exePath, localAppData))
        {
            return InstallScope.User;
        }

        // No match stays Unknown rather than Machine, so dev or CI runs are not told they need the
        // machine installer.
        return InstallScope.Unknown;
    }

    /// <summary>
    /// Case-insensitive directory-prefix check. Both paths are
    /// normalised by replacing backslashes with forward slashes
    /// (sidesteps separator confusion across <c>C:\Program Files</c>
    /// vs <c>C:/Program Files</c>), trimming any trailing slash, then
    /// matching against either exact-equal or
    /// <c>root + separator</c> followed by anything. A trailing
    /// separator is required on the
    /// <c>StartsWith</c> comparison so
    /// <c>C:\Program FilesX\Garneno</c> doesn't masquerade as
    /// being under <c>C:\Program Files</c>.
    /// </summary>
    private static bool IsUnder(string candidate, string root)
    {
        // An unset root folder matches nothing, so a missing environment value cannot classify
        // every path.
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var normalizedCandidate = Normalize(candidate);
        var normalizedRoot = Normalize(root);

        // A root made only of slashes normalises to empty and is rejected here, since an empty
        // prefix would match everything.
        if (normalizedRoot.Length == 0)
        {
            return false;
        }

        if (normalizedCandidate.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // After TrimEnd the root can end in '/' only if it is empty, which is already rejected, so
        // the appended '/' is what blocks "C:/Program FilesX".
        var rootWithSeparator = normalizedRoot.EndsWith('/')
            ? normalizedRoot
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{normalizedRoot}/");

        return normalizedCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path) =>
        path.Replace('\\', '/').TrimEnd('/');
}
