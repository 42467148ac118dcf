/*
 * Avalonia user control whose constructor only loads its AXAML-defined layout.
 */
using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

public partial class AnalysisPage : UserControl
{
    public AnalysisPage()
    {
        InitializeComponent();
    }
}
