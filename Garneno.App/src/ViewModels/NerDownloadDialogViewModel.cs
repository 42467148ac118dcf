using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Privacy.Ner;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.App.ViewModels;

/// <summary>
/// Modal-dialog view-model for the NER model download.
///
/// Wraps <see cref="Privacy.Ner.NerModelService"/> so the dialog itself
/// stays free of HTTP-stream / hash / filesystem concerns.
///
/// Progress callbacks may fire off the UI thread — they are marshalled
/// through <see cref="Dispatcher.UIThread"/> before mutating bound
/// properties.
/// </summary>
public sealed partial class NerDownloadDialogViewModel : ObservableObject
{
    private readonly NerModelService _service;

    public NerDownloadDialogViewModel(NerModelService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        // Assigns the field, not the property, so the dialog opens on the service's current state
        // without raising change notifications.
        _state = service.State;
    }

    /// <summary>Raised when the dialog issues its close trigger — either
    /// the user clicked Cancel or the download completed successfully.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Current state of the underlying service. The dialog
    /// renders the Download button enabled when
    /// <see cref="NerModelState.Absent"/> or
    /// <see cref="NerModelState.Failed"/>; <see cref="IsDownloading"/>
    /// drives the progress + cancel-button visibility.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    [NotifyPropertyChangedFor(nameof(IsDownloading))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private NerModelState _state;

    /// <summary>Progress of the in-flight download. Bound to the
    /// dialog's progress bar; resets to 0 on each new Download
    /// click.</summary>
    [ObservableProperty]
    private double _downloadProgress;

    /// <summary>Last error text. Empty when the download is in flight
    /// or has succeeded; populated when the download failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string _errorText = string.Empty;

    public bool CanDownload =>
        State == NerModelState.Absent || State == NerModelState.Failed;

    public bool IsDownloading => State == NerModelState.Downloading;

    /// <summary>Summary line the dialog binds directly to a
    /// TextBlock.</summary>
    public string StatusText => State switch
    {
        NerModelState.Absent => "Model not downloaded.",
        NerModelState.Downloading => "Downloading…",
        NerModelState.Ready => "Model ready.",
        NerModelState.Failed => "Download failed: " + ErrorText,
        _ => string.Empty,
    };

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync(CancellationToken ct)
    {
        // Set before the await so CanDownload turns false and IsDownloading true while the service
        // runs. Progress and error text are cleared for the new attempt.
        State = NerModelState.Downloading;
        DownloadProgress = 0;
        ErrorText = string.Empty;

        // Progress reports are handled synchronously on the reporting
        // thread and then marshalled to the UI thread.
        var progress = new SynchronousProgress<double>(p =>
        {
            // Progress<T> posts to the context it captured at construction, but this handler runs
            // on whichever thread reports. MarshalToUiThread decides where the property is set.
            MarshalToUiThread(() => DownloadProgress = p);
        });

        // ConfigureAwait(true) resumes on the captured context, so the State, ErrorText and
        // close-event code below runs where the command was invoked.
        var succeeded = await _service.DownloadAsync(progress, ct).ConfigureAwait(true);
        // Reads the service's final state rather than inferring it from the returned flag.
        State = _service.State;

        if (!succeeded)
        {
            ErrorText = _service.LastError ?? "Unknown error.";
        }
        else
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void MarshalToUiThread(Action mutation)
    {
        // Without a running Avalonia application, as under tests, the mutation runs inline on the
        // calling thread.
        if (global::Avalonia.Application.Current is null)
        {
            mutation();
            return;
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            mutation();
            return;
        }
        // Post queues the update and returns at once, so the reporting thread is never blocked
        // waiting for the UI.
        Dispatcher.UIThread.Post(mutation);
    }

    /// <summary>
    /// IProgress&lt;T&gt; backed by a synchronous handler that runs on
    /// the reporting thread.
    /// </summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public SynchronousProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
