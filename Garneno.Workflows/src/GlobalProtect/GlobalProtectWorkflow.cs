/*
 * Turns a chosen tech-support archive and focus-mode id into the sources of a session.
 * PrepareAsync resolves the mode, defaulting to VPN / GlobalProtect when none is given.
 * TsfExtractor then writes the archive into a "tsf" folder under the workflow's working directory,
 * and PrepareAsync keeps the extracted files whose archive path matches one of the mode's globs.
 * The mode's presets and prompt name go into the result, with notes for skipped entries and for an
 * empty selection. An ArchiveGuardException from the extractor is not caught here, so an archive
 * over a cap ends the preparation.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.Workflows.GlobalProtect;

/// <summary>
/// GlobalProtect / PAN-OS tech-support-file import: extracts the TSF under the disk-aware guards,
/// keeps the files the chosen focus mode names and offers that mode's presets and prompt.
/// </summary>
public sealed class GlobalProtectWorkflow(TsfExtractor extractor) : IGuidedWorkflow
{
    public const string TsfPathInput = "tsfPath";
    public const string FocusModeInput = "focusMode";

    public string Id => "globalprotect-tsf";
    public string DisplayName => "GlobalProtect TSF";
    public string IconKey => "shield";
    public string Description => "Import a PAN-OS / GlobalProtect tech-support file and focus on one area of it.";
    public string? SpecializedFirstPassPromptResourceName => TsfFocusModes.VpnGlobalProtect.FirstPassPromptResourceName;

    public IReadOnlyList<WorkflowInputDefinition> RequiredInputs { get; } =
    [
        new WorkflowInputDefinition(TsfPathInput, "Tech support file (.tgz)", WorkflowInputKind.FilePath, Required: true),
        new WorkflowInputDefinition(FocusModeInput, "Focus", WorkflowInputKind.UserText, Required: false),
    ];

    public IReadOnlyList<KnownSignature> DomainSignatures { get; } = [];

    public IReadOnlyList<FilterPreset> FilterPresets => TsfFocusModes.VpnGlobalProtect.FilterPresets;

    /// <summary>The focus mode defaults to VPN / GlobalProtect; an unknown id is refused.</summary>
    public async Task<WorkflowPreparationResult> PrepareAsync(WorkflowInputs inputs, IWorkflowContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(context);
        var tsfPath = inputs.Get(TsfPathInput) ?? throw new ArgumentException("A tech support file is required.", nameof(inputs));
        // Get treats a blank value as absent, so an empty focus also falls back to the default
        // mode. The id comparison that follows is ordinal and case-sensitive.
        var modeId = inputs.Get(FocusModeInput) ?? TsfFocusModes.VpnGlobalProtect.Id;
        var mode = TsfFocusModes.All.FirstOrDefault(m => m.Id == modeId)
            ?? throw new ArgumentException($"Unknown focus mode '{modeId}'.", nameof(inputs));

        var extraction = await extractor.ExtractWithDropsAsync(
            tsfPath, Path.Combine(context.WorkingDirectory, "tsf"), TsfExtractOptions.DiskAwareDefault, null, ct).ConfigureAwait(false);

        var globs = mode.FileGlobs.Select(GlobToRegex).ToList();
        var sources = extraction.Index
            .Where(e => globs.Count == 0 || globs.Any(g => g.IsMatch(e.RelativePath)))
            .Select(e => e.ExtractedPath)
            .ToList();

        var notes = new List<string>();
        // Listed drops and the drops only counted past the extractor's list limit are added
        // together, so the note reports every skipped entry.
        var dropped = extraction.Drops.Count + extraction.SuppressedDropCount;
        if (dropped > 0)
        {
            notes.Add(string.Create(CultureInfo.InvariantCulture, $"{dropped} file(s) in the archive were skipped."));
        }

        if (sources.Count == 0)
        {
            // The extraction itself succeeded here; the note tells the user why the session would
            // start with no files.
            notes.Add($"No file in the archive matches the focus '{mode.DisplayName}'.");
        }

        return new WorkflowPreparationResult(sources, mode.FilterPresets, mode.FirstPassPromptResourceName, notes);
    }

    /// <summary>"**/" matches any folders (or none), "*" any name part, "?" one character; case-insensitive.</summary>
    private static Regex GlobToRegex(string glob) =>
        new("^" + Regex.Escape(glob).Replace(@"\*\*/", "(?:.*/)?").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
