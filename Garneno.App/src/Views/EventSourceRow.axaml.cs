using Avalonia.Controls;

namespace Garneno.App.Views;

/// <summary>One log source in the OS event logs wizard's "Which logs" step: its checkbox, name,
/// approximate size and, when it can't be read, why.</summary>
public partial class EventSourceRow : UserControl
{
    public EventSourceRow()
    {
        InitializeComponent();
    }
}
