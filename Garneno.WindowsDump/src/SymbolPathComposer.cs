namespace Garneno.WindowsDump;

/// <summary>
/// Builds the <c>_NT_SYMBOL_PATH</c> value CDB should use for one Windows dump analysis.
/// </summary>
/// <remarks>
/// Keeping this composition pure makes the security posture explicit: ordinary analysis
/// must not read the operator's persistent <c>_NT_SYMBOL_PATH</c>, while Microsoft
/// symbols can still be available through an isolated temporary cache.
/// </remarks>
public static class SymbolPathComposer
{
    /// <summary>Gets the temporary Microsoft symbol cache directory used by default.</summary>
    public static string DefaultMsdlCacheDirectory => Path.Combine(Path.GetTempPath(), MsdlCacheLeaf);

    /// <summary>Gets the temporary, non-existent directory used when no sources are enabled.</summary>
    /// <remarks>
    /// CDB reads the inherited <c>_NT_SYMBOL_PATH</c> when this value is empty or omitted, so a
    /// missing directory is the most portable way to explicitly discard symbol sources without deleting a user's
    /// persistent environment. It is intentionally under the OS temporary directory and is never created.
    /// </remarks>
    public static string NoSymbolSourcesDirectory => Path.Combine(Path.GetTempPath(), NoSymbolSourcesLeaf);

    /// <summary>
    /// Composes a symbol path from consent toggles and custom roots.
    /// </summary>
    /// <param name="useMicrosoftSymbolServer">Whether to append the Microsoft public symbol server mapping.</param>
    /// <param name="customSymbolPaths">Explicit paths or symbol server mappings chosen by the operator.</param>
    /// <returns>
    /// <see langword="null"/> when only the Microsoft server is requested; otherwise a semicolon-delimited path
    /// or the no-sources directory.
    /// </returns>
    public static string? Compose(bool useMicrosoftSymbolServer, IReadOnlyList<string?> customSymbolPaths) =>
        Compose(useMicrosoftSymbolServer, customSymbolPaths, DefaultMsdlCacheDirectory);

    /// <summary>
    /// Composes a symbol path from consent toggles and custom roots with an explicit cache directory.
    /// </summary>
    /// <param name="useMicrosoftSymbolServer">Whether to append the Microsoft public symbol server mapping.</param>
    /// <param name="customSymbolPaths">Explicit paths or symbol server mappings chosen by the operator.</param>
    /// <param name="msdlCacheDirectory">Cache directory used only when the Microsoft source is enabled.</param>
    /// <returns>
    /// <see langword="null"/> when only the Microsoft server is requested; a semicolon-delimited path when
    /// custom sources exist; otherwise the no-sources directory.
    /// </returns>
    public static string? Compose(
        bool useMicrosoftSymbolServer,
        IReadOnlyList<string?> customSymbolPaths,
        string msdlCacheDirectory)
    {
        ArgumentNullException.ThrowIfNull(customSymbolPaths);
        // The cache directory is validated even when the Microsoft source is off, so blank input
        // always throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(msdlCacheDirectory);

        // Capacity reserves one extra slot for the Microsoft segment.
        var segments = new List<string>(customSymbolPaths.Count + 1);
        foreach (string? raw in customSymbolPaths)
        {
            // Null and blank entries are dropped, so a list of only blanks behaves like an empty
            // list.
            string trimmed = raw?.Trim() ?? string.Empty;
            if (trimmed.Length > 0)
            {
                segments.Add(trimmed);
            }
        }

        // Returning null leaves the variable unset so the caller's default Microsoft setup
        // applies; a non-null empty value is never returned.
        if (useMicrosoftSymbolServer && segments.Count == 0)
        {
            return null;
        }

        // Custom sources come first so the debugger searches them before the Microsoft server; for
        // example, paths "C:\sym" and "srv*D:\c*x" give "C:\sym;srv*D:\c*x;srv*cache*MSDL".
        if (useMicrosoftSymbolServer)
        {
            // Append the Microsoft server after the operator's own sources.
            segments.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"srv*{msdlCacheDirectory}*{TempSymbolStore.MsdlServer}"));
        }

        // With no sources and the Microsoft server off, the missing directory replaces an empty
        // value that would inherit the persistent path.
        return segments.Count == 0 ? NoSymbolSourcesDirectory : string.Join(';', segments);
    }

    /// <summary>Leaf name of the default Microsoft symbol cache directory.</summary>
    private const string MsdlCacheLeaf = "garneno-symbols-msdl";

    /// <summary>Distinct path whose intentional absence prevents silent inheritance of an operator's persistent path.</summary>
    private const string NoSymbolSourcesLeaf = "garneno-symbols-none";
}
