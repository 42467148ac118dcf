using System;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Commands;

namespace Garneno.App.ViewModels;

/// <summary>
/// Wrapper a surface binds for one <see cref="GarnenoCommandEntry"/>. Surfaces
/// that were handed the raw entry would have to know the per-entry
/// <c>IsAvailable</c> contract; this hides it behind the same
/// <see cref="System.Windows.Input.ICommand"/> + tooltip shape every other
/// command-bearing viewmodel already uses.
///
/// The title override seam lets a surface that already carries dynamic state
/// keep its authored string while still resolving the same command through
/// the registry. The slot's <see cref="Title"/> is then the override rather
/// than the entry's title; everything else (icon, command, parameter,
/// availability gate) still reads the entry.
/// </summary>
public sealed class RegistrySurfaceItemViewModel : ObservableObject
{
    private readonly GarnenoCommandEntry _entry;

    /// <summary>
    /// The title is fixed at construction, whether it is the override or the entry title. Every
    /// other property reads the entry live.
    /// </summary>
    public RegistrySurfaceItemViewModel(GarnenoCommandEntry entry, string? titleOverride = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _entry = entry;
        Title = titleOverride ?? entry.Title;
        var inner = entry.ResolveCommand();
        // An entry with no resolvable command leaves Command null, so the surface has nothing to
        // invoke.
        Command = inner is null ? null : new EntryGatedCommand(entry, inner);
        if (Command is not null)
        {
            // Availability changes are assumed to surface through the inner command's
            // CanExecuteChanged, which is the only trigger that refreshes the tooltip. There is no
            // matching unsubscribe, so this object stays subscribed as long as the inner command
            // lives.
            Command.CanExecuteChanged += OnCommandCanExecuteChanged;
        }
    }

    public string AutomationId => _entry.Id;

    public string Title { get; }

    public string IconGlyph => _entry.IconGlyph;

    public bool HasIconGlyph => !string.IsNullOrEmpty(_entry.IconGlyph);

    /// <summary>
    /// Subtitle line shown beneath the title. Null leaves the row single-line.
    /// The description also flows into ToolTipText below.
    /// </summary>
    public string? Subtitle => _entry.Description;

    public bool HasSubtitle => !string.IsNullOrEmpty(_entry.Description);

    public ICommand? Command { get; }

    public object? CommandParameter => _entry.CommandParameter;

    public string? ToolTipText
    {
        get
        {
            // The disabled reason replaces the tooltip only when the entry is unavailable and the
            // reason is non-empty. Otherwise the description is shown, falling back to the title.
            if (!_entry.IsAvailable() && _entry.DisabledReason is { Length: > 0 } reason)
            {
                return reason;
            }
            return _entry.Description ?? Title;
        }
    }

    private void OnCommandCanExecuteChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ToolTipText));
    }

    /// <summary>
    /// Gates the underlying viewmodel command on the entry's availability:
    /// CanExecute reads the entry, and Execute re-checks it before forwarding.
    /// CanExecuteChanged is relayed from the inner command.
    /// </summary>
    private sealed class EntryGatedCommand : ICommand
    {
        private readonly GarnenoCommandEntry _entry;
        private readonly ICommand _inner;

        public EntryGatedCommand(GarnenoCommandEntry entry, ICommand inner)
        {
            _entry = entry;
            _inner = inner;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers attach straight to the inner command, so raising is entirely up to it; this
            // wrapper never raises the event itself.
            add { _inner.CanExecuteChanged += value; }
            remove { _inner.CanExecuteChanged -= value; }
        }

        public bool CanExecute(object? parameter)
        {
            // The inner command's own CanExecute is not consulted, so only the entry's
            // availability gates the button.
            return _entry.IsAvailable();
        }

        public void Execute(object? parameter)
        {
            // Availability is checked again here because Execute can be called without a prior
            // CanExecute, or after availability changed without an event.
            if (!_entry.IsAvailable()) return;
            _inner.Execute(parameter);
        }
    }
}
