using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent;

namespace Garneno.App.ViewModels;

/// <summary>
/// VM wrapper for a single entry in <see cref="ToolCallTrace"/>.
/// Holds the original <see cref="ToolCallEntry"/> plus toggleable expansion state;
/// the <see cref="Summary"/> and <see cref="Glyph"/> strings are pre-computed off
/// the input JSON via <see cref="ToolCallSummarizer"/> so the template's DataBind
/// passes are cheap.
/// </summary>
public sealed partial class ToolCallItem : ObservableObject
{
    public ToolCallEntry Entry { get; }

    public string ToolName => Entry.ToolName;
    public string InputJson => Entry.InputJson;
    public string ResultJson => Entry.ResultJson;

    /// <summary>Collapsed header text, e.g. <c>Searched for "connection refused"</c>.</summary>
    public string Summary { get; }

    /// <summary>One-char leading icon for the collapsed row.</summary>
    public string Glyph { get; }

    /// <summary>
    /// The generated IsExpanded property starts false, so rows render collapsed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChevronGlyph))]
    private bool _isExpanded;

    /// <summary>
    /// Recomputed on each read; the attribute above raises its change notice whenever IsExpanded
    /// flips.
    /// </summary>
    public string ChevronGlyph => IsExpanded ? "▾" : "▸";

    public ToolCallItem(ToolCallEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
        (Glyph, Summary) = ToolCallSummarizer.Summarize(entry.ToolName, entry.InputJson);
    }
}
