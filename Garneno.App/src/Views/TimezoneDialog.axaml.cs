using Avalonia.Controls;
using Avalonia.Interactivity;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>"Assign Timezone…": picks the zone a source's timestamps are read in. The dialog result
/// is the chosen <see cref="TimezoneOption"/>, or null when cancelled.</summary>
public partial class TimezoneDialog : Window
{
    public TimezoneDialog()
    {
        InitializeComponent();
    }

    public TimezoneDialog(string sourceName)
        : this()
    {
        Headline.Text = "Timezone of " + sourceName;
        var options = TimeZoneInfo.GetSystemTimeZones().Select(z => new TimezoneOption(z)).ToList();
        // This machine's zone is offered first when the system list names it otherwise.
        var local = options.FirstOrDefault(o => o.Id == TimeZoneInfo.Local.Id);
        if (local is null)
        {
            local = new TimezoneOption(TimeZoneInfo.Local);
            options.Insert(0, local);
        }

        Zones.ItemsSource = options;
        Zones.SelectedItem = local;
    }

    /// <summary>Whether the other unconfirmed sources take the same zone.</summary>
    public bool ApplyToAll => ApplyToAllBox.IsChecked == true;

    private void OnApplyClick(object? sender, RoutedEventArgs e) => Close(Zones.SelectedItem as TimezoneOption);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
}
