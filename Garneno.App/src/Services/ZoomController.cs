using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Storage.Settings;

namespace Garneno.App.Services;

/// <summary>
/// The app-wide UI zoom (<see cref="AppSettings.UiZoom"/>): 1.0 is normal size. The main window
/// and the pop-out viewer scale their content by <see cref="Scale"/>; the keyboard shortcuts and
/// Ctrl+wheel (<c>ZoomBehavior</c>) and the General settings page drive the commands. Each change
/// is saved to settings; without a store (tests, fallbacks) it stays in memory.
/// </summary>
public sealed partial class ZoomController : ObservableObject
{
    public const double MinZoom = 0.5;
    public const double MaxZoom = 3.0;
    public const double Step = 0.1;

    private readonly ISettingsStore? _settingsStore;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Scale))]
    private double _zoomLevel = 1.0;

    public ZoomController(ISettingsStore? settingsStore)
    {
        _settingsStore = settingsStore;
        if (settingsStore is null) return;
        // Loaded before the first window renders, so it opens at the saved size.
        try
        {
            _zoomLevel = Clamp(settingsStore.LoadAsync().GetAwaiter().GetResult().UiZoom);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            _zoomLevel = 1.0;
        }
    }

    /// <summary>The scale factor the views bind their transform to.</summary>
    public double Scale => ZoomLevel;

    [RelayCommand]
    private void ZoomIn() => SetZoom(ZoomLevel + Step);

    [RelayCommand]
    private void ZoomOut() => SetZoom(ZoomLevel - Step);

    [RelayCommand]
    private void ResetZoom() => SetZoom(1.0);

    /// <summary>One wheel notch up zooms in one step, down zooms out.</summary>
    public void ApplyWheelDelta(double deltaY) => SetZoom(ZoomLevel + (deltaY > 0 ? Step : -Step));

    private void SetZoom(double value)
    {
        var zoom = Clamp(value);
        if (zoom.Equals(ZoomLevel)) return;
        ZoomLevel = zoom;
        if (_settingsStore is null) return;
        _ = _settingsStore.UpdateAsync(s => s.UiZoom.Equals(zoom) ? s : s with { UiZoom = zoom });
    }

    private static double Clamp(double value) => Math.Round(Math.Clamp(value, MinZoom, MaxZoom), 2);
}
