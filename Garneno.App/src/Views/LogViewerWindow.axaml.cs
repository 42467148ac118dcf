using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views
{
    /// <summary>
    /// Floating log viewer window. Hosts RawFileReaderView.
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        /// <summary>
        /// Null only when built through the parameterless design-time constructor. OnClosed and
        /// OnWindowOpened check for that.
        /// </summary>
        private readonly LogViewerWindowViewModel? _vm;
        private CancellationTokenSource? _windowClosedCts;

        /// <summary>
        /// Task representing the initialization of the ViewModel.
        /// Exposed for testing purposes to enable deterministic synchronization.
        /// </summary>
        internal Task InitializationTask { get; private set; } = Task.CompletedTask;

        /// <summary>Design-time / XAML loader constructor. Initializes a window for preview/design tools.</summary>
        public LogViewerWindow()
        {
            // No DataContext or Opened handler is set up here, so the bindings stay unresolved in
            // preview.
            InitializeComponent();
        }

        /// <summary>
        /// Runtime constructor.
        /// </summary>
        /// <param name="vm">The view model handling business logic for this window.</param>
        public LogViewerWindow(LogViewerWindowViewModel vm)
        {
            ArgumentNullException.ThrowIfNull(vm, nameof(vm));

            InitializeComponent();
            _vm = vm;
            DataContext = vm;

            // Wire heavy lifting lifecycle to Opened via deterministic CancellationTokenSource
            Opened += OnWindowOpened;
        }

        /// <summary>
        /// A cancellation token that remains valid for the entirety of the window's open lifecycle.
        /// </summary>
        internal CancellationToken WindowClosedToken => WindowClosedCts.Token;

        /// <summary>
        /// Created lazily on first use. If the token is first read after OnClosed has disposed the
        /// source, it returns that disposed instance.
        /// </summary>
        private CancellationTokenSource WindowClosedCts => _windowClosedCts ??= new CancellationTokenSource();

        /// <summary>
        /// Explicit cleanup. Cancels the initialization token and disposes the view model.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Cancel before disposing the view model, so initialization still running on
            // WindowClosedToken sees cancellation first and does not keep working against a
            // disposed view model.
            _windowClosedCts?.Cancel();          // Deterministically cancel any background initialization tasks
            _vm?.Dispose();
            _windowClosedCts?.Dispose();         // Safely dispose of signaling primitive
            base.OnClosed(e);
        }

        /// <summary>
        /// Event handler for the Window.Opened event. Triggers asynchronous initialization of the ViewModel's data.
        /// </summary>
        private void OnWindowOpened(object? sender, EventArgs e)
        {
            if (_vm != null)
            {
                // Opened can be raised only after the runtime constructor has subscribed, and _vm
                // is null only when built through the design-time constructor, so the designer
                // never loads data.
                InitializationTask = _vm.InitializeAsync(WindowClosedToken);
            }
        }
    }
}
