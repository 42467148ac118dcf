using Avalonia.Controls;
using Avalonia.Interactivity;
using Garneno.Llm;

namespace Garneno.App.Views;

/// <summary>The explain-this-event dialog; its content is <see cref="ViewModels.ExplainEventDialogViewModel"/>.</summary>
public partial class ExplainEventDialog : Window
{
    public ExplainEventDialog()
    {
        InitializeComponent();
    }

    /// <summary>The LLM provider the host registered, or null before the host is built.</summary>
    public static ILLMProvider? GetConfiguredProvider()
        => Program.Services?.GetService(typeof(ILLMProvider)) as ILLMProvider;

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
