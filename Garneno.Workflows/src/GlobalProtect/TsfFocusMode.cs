namespace Garneno.Workflows.GlobalProtect;

/// <summary>
/// A focus for a GlobalProtect / PAN-OS tech-support-file import: which files in the TSF to load
/// (glob patterns over their paths in the archive; none means all), the presets to offer and the
/// first-pass prompt to use.
/// </summary>
public sealed record TsfFocusMode(
    string Id,
    string DisplayName,
    string Icon,
    string Description,
    IReadOnlyList<string> FileGlobs,
    IReadOnlyList<FilterPreset> FilterPresets,
    string? FirstPassPromptResourceName);
