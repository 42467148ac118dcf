using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Garneno.App.ViewModels.Settings;

namespace Garneno.App.Views.Settings;

/// <summary>
/// Focused AI settings sub-page: provider selection, model picker with
/// refresh, reasoning effort via a segmented control, and an Advanced
/// section with per-job models, fallback chain, sampling and chat options.
/// </summary>
public partial class AiPage : UserControl
{
    /// <summary>
    /// Named elements and compiled bindings in AiPage.axaml are only wired up once
    /// InitializeComponent runs, so keep it first in the constructor.
    /// </summary>
    public AiPage()
    {
        InitializeComponent();
    }
}
