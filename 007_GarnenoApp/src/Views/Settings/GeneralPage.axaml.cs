using System.CodeDom.Compiler;
using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

public class GeneralPage : Avalonia.Controls.UserControl
{
    public GeneralPage()
    {
        InitializeComponent();
    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator",
                   "11.3.14.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
