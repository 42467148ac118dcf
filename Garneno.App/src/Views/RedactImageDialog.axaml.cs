using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// Drag-a-box redaction over an image preview, for the single image that will be sent. The user
/// drags rectangles on the preview. On release the rectangle is handed to
/// <c>RedactImageDialogViewModel.AddDrawn</c> and stays as a black box on a Canvas laid over
/// the image. The Canvas is cleared when the model's list is reset.
/// </summary>
public sealed partial class RedactImageDialog : Window
{
    private Point _dragStart;
    private Rectangle? _live;
    private bool _dragging;

    // Parameterless ctor required by the XAML runtime loader.
    public RedactImageDialog()
    {
        InitializeComponent();
    }

    public RedactImageDialog(RedactImageDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;

        // The model closes the dialog through this delegate, so Apply and Cancel need no view
        // reference.
        viewModel.CloseRequested = Close;

        // When the model's list is reset, the drawn boxes on the Canvas go too.
        viewModel.Drawn.CollectionChanged += (_, args) =>
        {
            // Only Reset clears the Canvas. Removing single items leaves their rectangles drawn.
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                RedactionOverlay.Children.Clear();
            }
        };
    }

    private void OnOverlayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Read-only dialogs leave CanDraw false, so no box can be started.
        if (DataContext is not RedactImageDialogViewModel viewModel || !viewModel.CanDraw) return;
        // Only the left button starts a box. Other buttons fall through unhandled.
        if (!e.GetCurrentPoint(RedactionOverlay).Properties.IsLeftButtonPressed) return;

        _dragStart = e.GetPosition(RedactionOverlay);
        _dragging = true;
        _live = new Rectangle
        {
            Fill = Brushes.Black,
            Opacity = 0.85,
            Width = 0,
            Height = 0,
        };
        Canvas.SetLeft(_live, _dragStart.X);
        Canvas.SetTop(_live, _dragStart.Y);
        RedactionOverlay.Children.Add(_live);
        e.Handled = true;
    }

    private void OnOverlayPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging || _live is null) return;

        var p = e.GetPosition(RedactionOverlay);
        // Min and Abs keep the rectangle valid when dragging up or left. Example: start (100,80),
        // pointer (40,50) gives left 40, top 50, size 60×30.
        var left = Math.Min(_dragStart.X, p.X);
        var top = Math.Min(_dragStart.Y, p.Y);
        Canvas.SetLeft(_live, left);
        Canvas.SetTop(_live, top);
        _live.Width = Math.Abs(p.X - _dragStart.X);
        _live.Height = Math.Abs(p.Y - _dragStart.Y);
    }

    private void OnOverlayPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging || _live is null || DataContext is not RedactImageDialogViewModel viewModel) return;
        // Cleared first so a failed hand-off cannot leave a drag running.
        _dragging = false;

        var left = Canvas.GetLeft(_live);
        var top = Canvas.GetTop(_live);
        var width = _live.Width;
        var height = _live.Height;
        // The on-screen preview size, not the source pixels, is passed on. The image is Uniform
        // and DownOnly, so the displayed size can be smaller than the source.
        var img = PreviewImage.Bounds.Size;

        // A click without a drag (no size) is not a redaction — discard it and the live rect.
        if (width < 2 || height < 2 || img.Width <= 0 || img.Height <= 0)
        {
            RedactionOverlay.Children.Remove(_live);
            _live = null;
            return;
        }

        // Hand the on-screen rect and the image size to the model. The live Rectangle stays on
        // the Canvas as the user's marker (the Reset handler in the constructor clears it); the
        // model's Drawn list is the source of truth.
        viewModel.AddDrawn(left, top, width, height, img.Width, img.Height);
        _live = null;
        e.Handled = true;
    }
}
