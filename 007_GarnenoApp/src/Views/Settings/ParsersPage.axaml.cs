using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

/// <summary>
/// Code-behind for the XAML page; it holds no logic, so all content lives in the markup.
/// </summary>
public class ParsersPage : UserControl
{
    public ParsersPage()
    {
        InitializeComponent();
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
