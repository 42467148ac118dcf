/*
 * User control whose constructor only loads its layout from the paired XAML markup.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

public partial class GeneralPage : Avalonia.Controls.UserControl
{
    public GeneralPage()
    {
        InitializeComponent();
    }
}
