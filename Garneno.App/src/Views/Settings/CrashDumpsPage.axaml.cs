/*
 * Avalonia user control whose constructor just loads its markup-defined content.
 */
using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

public partial class CrashDumpsPage : UserControl
{
    public CrashDumpsPage()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}
