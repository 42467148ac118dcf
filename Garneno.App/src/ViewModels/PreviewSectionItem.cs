using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Export;

namespace Garneno.App.ViewModels;

/// <summary>
/// One named section of <see cref="CaseExportViewModel"/>'s section-toggle
/// preview — a <c>checkrow</c>-style row with a
/// checkbox and, for an itemised section, a muted item count. Pairs a
/// <see cref="PreviewSection"/> (title + count, resolved once when the preview
/// is built — <see cref="ExportPreview.Sections"/>) with the mutable
/// include/exclude flag the view binds two-way to the checkbox.
/// </summary>
public sealed partial class PreviewSectionItem : ObservableObject
{
    /// <summary>Whether this section is currently included in the export — the
    /// user's inclusion override for this row, bound two-way to the row's
    /// checkbox by the view.</summary>
    [ObservableProperty]
    private bool _isIncluded;

    /// <summary>The section's title, e.g. <c>Timeline</c>, <c>Findings</c> —
    /// read straight off the preview's <see cref="PreviewSection"/>.</summary>
    public string Title { get; }

    /// <summary>The section's item count (0 when it is not itemised) — read
    /// straight off the preview's <see cref="PreviewSection"/>.</summary>
    public int ItemCount { get; }

    /// <summary>Whether this section has a meaningful count worth displaying
    /// on the row (versus a plain section like <c>Charts</c>).</summary>
    public bool ShowCount => ItemCount > 0;

    /// <summary>Builds a row from a preview section entry, seeding the flag
    /// from its default-inclusion decision.</summary>
    public PreviewSectionItem(PreviewSection section)
    {
        // A null section throws at once instead of leaving a row without a title or count.
        ArgumentNullException.ThrowIfNull(section);
        Title = section.Title;
        ItemCount = section.ItemCount;
        // The flag is seeded through the backing field, not the generated IsIncluded property, so
        // construction raises no PropertyChanged. The row copies the section's values once, and
        // later changes to the section are not reflected here.
        _isIncluded = section.IsIncluded;
    }
}
