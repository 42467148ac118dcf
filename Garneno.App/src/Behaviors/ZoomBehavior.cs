/*
 * Turns Ctrl-chord keys and Ctrl+wheel into zoom commands of a shared ZoomController. Setting the
 * attached IsEnabled flag to true on a Window makes the class handler look the controller up in
 * Program.Services and pass both to Install, which appends six key bindings and a bubbling wheel
 * handler to the target. Install and AddZoomKeyBindings can also be called directly with a
 * controller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garneno.App.Services;

namespace Garneno.App.Behaviors;

// Wires Ctrl+/Ctrl-/Ctrl-0 plus Ctrl+MouseWheel on any TopLevel to the ZoomController.
public static class ZoomBehavior
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Window, bool>("IsEnabled", typeof(ZoomBehavior));

    public static void SetIsEnabled(Window window, bool value)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return window.GetValue(IsEnabledProperty);
    }

    /// <summary>
    /// Registered once for the type, so every Window whose IsEnabled value changes goes through
    /// OnIsEnabledChanged.
    /// </summary>
    static ZoomBehavior() =>
        IsEnabledProperty.Changed.AddClassHandler<Window>(OnIsEnabledChanged);

    private static void OnIsEnabledChanged(Window window, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change to true acts; nothing here removes what Install added.
        if (e.NewValue is not true) return;
        // Without a service provider or a registered controller the window simply gets no zoom
        // input.
        if (Program.Services?.GetService(typeof(ZoomController)) is not ZoomController controller) return;
        Install(window, controller);
    }

    public static void Install(TopLevel target, ZoomController controller)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(controller);

        AddZoomKeyBindings(target.KeyBindings, controller);
        // Bubble routing lets inner controls see the wheel first, and this handler runs only if
        // none of them marked it handled.
        target.AddHandler(InputElement.PointerWheelChangedEvent,
            (sender, args) => OnZoomWheel(controller, args),
            RoutingStrategies.Bubble);
    }

    public static void AddZoomKeyBindings(
        IList<KeyBinding> keyBindings, ZoomController controller)
    {
        ArgumentNullException.ThrowIfNull(keyBindings);
        ArgumentNullException.ThrowIfNull(controller);
        // Ctrl+= shares the physical key with Ctrl+Plus on US layouts; bind both
        // so the shortcut works regardless of which chord the keyboard produces.
        Add(keyBindings, Key.OemPlus, controller.ZoomInCommand);
        Add(keyBindings, Key.Add, controller.ZoomInCommand);
        Add(keyBindings, Key.OemMinus, controller.ZoomOutCommand);
        Add(keyBindings, Key.Subtract, controller.ZoomOutCommand);
        Add(keyBindings, Key.D0, controller.ResetZoomCommand);
        Add(keyBindings, Key.NumPad0, controller.ResetZoomCommand);
    }

    private static void Add(
        IList<KeyBinding> keyBindings, Key key, CommunityToolkit.Mvvm.Input.IRelayCommand command)
    {
        keyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(key, KeyModifiers.Control),
            Command = command
        });
    }

    private static void OnZoomWheel(ZoomController controller, PointerWheelEventArgs e)
    {
        // Only intercept Ctrl+wheel; otherwise let the event bubble for normal scroll.
        if ((e.KeyModifiers & KeyModifiers.Control) == 0) return;
        // A near-zero vertical delta, such as a purely horizontal scroll, leaves the zoom alone
        // and the event unhandled.
        if (Math.Abs(e.Delta.Y) < 0.0001) return;
        controller.ApplyWheelDelta(e.Delta.Y);
        // Marking it handled keeps scroll viewers further up from also scrolling on the same wheel
        // step.
        e.Handled = true;
    }
}
