/*
 * Avalonia user control for the privacy settings view; its constructor loads the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Garneno.App.ViewModels;

namespace Garneno.App.Views.Settings;

public partial class PrivacyPage : UserControl
{
    public PrivacyPage() => InitializeComponent();
}
