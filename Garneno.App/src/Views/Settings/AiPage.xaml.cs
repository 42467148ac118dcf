using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Garneno.Agent;
using Garneno.App.ViewModels;
using Garneno.App.ViewModels.Settings;
using Garneno.Llm;

namespace Garneno.App.Views.Settings;

/// <summary>
/// AI settings. The provider config panel is reused for the main provider. The named-provider
/// roster, provider keys and the provider edit flow live in <see cref="ModelsPage"/> ("Models")
/// now; what remains here is the main-provider controls plus a pointer to that page.
/// </summary>
public partial class AiPage : UserControl
{
    /// <summary>Raised when the user jumps to the Models page (for example via "Manage models").</summary>
    public event EventHandler? ManageModelsRequested;

    /// <summary>Configures the response-length (output budget) dropdown.</summary>
    /// <remarks>
    /// Gated on the loaded model: a local model's window cannot hold a long output, so those
    /// tiers would be impossible or truncate the answer, and the option is hidden unless the
    /// selected connection reports a large window. <see cref="RefreshOutputBudgetTiers"/>
    /// recomputes it when the model or model list changes.
    /// </remarks>
    private void SetupOutputBudget()
    {
        OutputBudgetBox.ItemsSource = new[]
        {
            ("Concise", 1), ("Default", 2), ("Detailed", 4), ("Exhaustive", 8),
        };

        void Sync()
        {
            // Snaps the stored budget up to the next tier, so a value that is not a tier still
            // selects one: 3 shows as Detailed (4), 0 or less as Concise (1), and anything above 4
            // as Exhaustive (8).
            if (_panel.DataContext is AiSettings ai)
                OutputBudgetBox.SelectedValue =
                    ai.OutputBudget <= 1 ? 1 : (ai.OutputBudget <= 2 ? 2 : (ai.OutputBudget <= 4 ? 4 : 8));
            RefreshOutputBudgetTiers();
        }

        OutputBudgetBox.SelectionChanged += (_, _) =>
        {
            // The equality check stops Sync's own SelectedValue assignment from writing the same
            // value back into the settings.
            if (OutputBudgetBox.SelectedValue is int v && _panel.DataContext is AiSettings ai
                && ai.OutputBudget != v)
                ai.OutputBudget = v;
        };
        // Recomputed on open so the list matches the connection's window at the moment it is
        // shown.
        OutputBudgetBox.DropDownOpened += (_, _) => RefreshOutputBudgetTiers();
        _panel.PropertyChanged += (_, e) =>
        {
            // A new DataContext means a different AiSettings instance, so the selection and tiers
            // are re-read from it.
            if (e.Property == StyledElement.DataContextProperty) Sync();
        };
        // The lookup runs once, at setup. If ModelBox is not among the visual descendants yet, no
        // model-change handler is attached.
        if (this.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.Name == "ModelBox") is { } model)
            model.PropertyChanged += (_, e) =>
            {
                if (e.Property == SelectingItemsControl.SelectedItemProperty)
                    RefreshOutputBudgetTiers();
            };
        // Covers a DataContext that was already set before the handlers were attached.
        Sync();
    }

    /// <summary>Recomputes the output-budget dropdown's allowed tiers from the selected connection.</summary>
    /// <remarks>
    /// A connection derives a large window only from a hosted model it recognises by name or,
    /// for an OpenAI-compatible endpoint, from metadata the endpoint reported. Anything else
    /// (a local server with no reported window, an unrecognised name) shows the small window
    /// and so caps the dropdown to Concise and Default.
    /// </remarks>
    private void RefreshOutputBudgetTiers()
    {
        if (_panel.DataContext is not AiSettings ai) return;
        // The comparison is strict, so a window of exactly 64,000 tokens counts as small and hides
        // the dropdown.
        var large = ai.EffectiveContextWindow > 64_000;
        // The dropdown only appears on a large-window connection, and (for that model) shows only
        // the tiers that window can actually hold a reply in. The clamp keeps a previously chosen
        // tier from exceeding what the window allows.
        if (OutputBudgetBox.IsVisible != large) OutputBudgetBox.IsVisible = large;
        foreach (var item in OutputBudgetBox.Items)
        {
            if (item is not LabelledEnum le || le.Value is not sbyte ceiling) continue;
            var fits = large && Garneno.Llm.ContextWindow.FitsOutputBudget(
                ai.EffectiveContextWindow, ai.EffectiveMaxOutputTokens, ceiling);
            var mi = (Avalonia.Controls.MenuItem)item;
            mi.IsVisible = fits;
            // Greying is load-bearing: a tier that would truncate the reply says exactly that, on
            // hover or on focus, and the clamp above would otherwise change the setting out from
            // under the user with nothing to explain the jump.
            mi.IsEnabled = fits;
            mi.Header = le.Label + (fits ? "" :
                $" — a {Garneno.Llm.ContextWindow.FormatTokens(Garneno.Llm.ContextWindow.RequiredReplyTokens(ceiling))}-token reply is too long for the "
                + $"{Garneno.Llm.ContextWindow.FormatTokens(ai.EffectiveContextWindow)}-token window");
            ToolTip.SetTip(mi, mi.Header);
        }
        // Falls back to Concise (1), which is never reset here, so it is the floor even when no
        // larger tier fits.
        if (large && ai.OutputBudget != 1
            && !Garneno.Llm.ContextWindow.FitsOutputBudget(
                ai.EffectiveContextWindow, ai.EffectiveMaxOutputTokens, ai.OutputBudget))
            ai.OutputBudget = 1;
    }
    /// <summary>Configures the tool-sensitivity dropdown. Kept separate from the output budget so
    /// that choosing how much a model composes does not also move the tools it is offered — one is
    /// context spending, the other is risk.</summary>
    private void SetupSensitivity()
    {
        SensitivityBox.ItemsSource = new[]
        {
            ("Most capable", (sbyte)3), ("Capable", (sbyte)2), ("Basic", (sbyte)1),
        };
        SensitivityBox.ItemTemplate = Garneno.App.ViewModels.Settings.LabelledEnum.Template();

        void Sync()
        {
            if (_panel.DataContext is AiSettings ai)
                SensitivityBox.SelectedValue = ai.ToolTierCeiling;
        }

        SensitivityBox.SelectionChanged += (_, _) =>
        {
            // Only sbyte values are written back, and an unchanged value is skipped so Sync does
            // not cause a redundant write.
            if (SensitivityBox.SelectedValue is sbyte v && _panel.DataContext is AiSettings ai
                && ai.ToolTierCeiling != v)
                ai.ToolTierCeiling = v;
        };
        _panel.PropertyChanged += (_, e) =>
        {
            if (e.Property == StyledElement.DataContextProperty) Sync();
            // Bounds changes trigger the same recompute as a context swap, so tier visibility is
            // refreshed again on layout.
            if (e.Property == StyledElement.DataContextProperty
                || e.Property == Avalonia.Visual.BoundsProperty)
                RefreshOutputBudgetTiers();
        };
        Sync();
    }

    /// <summary>Configures the reasoning-effort dropdown. Disabled unless the active model thinks.</summary>
    private void SetupReasoning()
    {
        var items = new List<(string Label, string? Value)>
        {
            ("Off (fastest)", "none"), ("Low", "low"), ("Medium", "medium"), ("High", "high"),
        };
        ReasoningBox.ItemsSource = items;

        void Sync()
        {
            if (_panel.DataContext is not AiSettings ai) return;
            // A null effort is shown as Off. The handler below maps "none" back to null, so the
            // two round-trip.
            ReasoningBox.SelectedValue = ai.ReasoningEffort ?? "none";
            // A null model is looked up as an empty name, so capabilities still resolve and the
            // effort box is disabled unless the lookup reports reasoning.
            var caps = Capabilities.ForModel(ai.Model ?? "");
            var canThink = caps.SupportsReasoning;
            ReasoningBox.IsEnabled = canThink;
            SensitivityBox.IsEnabled = true;
            SensitivityLabel.Opacity = SensitivityBox.IsEnabled ? 1 : 0.45;
            OutputBudgetBox.IsEnabled = true;
            ToolTip.SetTip(ReasoningBox, canThink
                ? "How hard the model thinks before answering. It supports reasoning, so effort works here."
                : "The active model does not support reasoning — effort is applied to models that do.");
        }

        ReasoningBox.SelectionChanged += (_, _) =>
        {
            // Storing null rather than "none" leaves Off as the absence of an effort value.
            if (ReasoningBox.SelectedValue is string v && _panel.DataContext is AiSettings ai)
                ai.ReasoningEffort = v == "none" ? null : v;
        };
        _panel.PropertyChanged += (_, e) => { if (e.Property == StyledElement.DataContextProperty) Sync(); };
        // The Model box lives inside the config panel's template, so locate it once realised to follow
        // switches between a reasoning model and one that answers immediately.
        if (this.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(c => c.Name == "ModelBox") is { } model)
            model.PropertyChanged += (_, e) => { if (e.Property == SelectingItemsControl.SelectedItemProperty) Sync(); };
        Sync();
    }

}
