using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Llm.Attachments;

namespace Garneno.App.ViewModels;

/// <summary>
/// The redact dialog's state. The boundary is the feature, so it is stated here verbatim and
/// shown by the dialog — and nothing in this class offers to redact the text inside an image.
/// </summary>
public sealed partial class RedactImageDialogViewModel : ObservableObject
{
    /// <summary>
    /// The boundary notice, verbatim — one string, so the dialog shows it.
    /// </summary>
    public const string BoundaryNoticeText =
        "Boxes are burned into the copy that is sent — the pixels underneath are replaced, " +
        "not covered. Everything OUTSIDE a box is sent exactly as you see it here.";

    private readonly RedactionEditRequest _request;

    public RedactImageDialogViewModel(RedactionEditRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _request = request;
    }

    public string FileName => _request.FileName;

    public bool IsReadOnly => _request.IsReadOnly;

    /// <summary>
    /// Drawing is allowed only when the request is not read-only; AddDrawn enforces the same rule.
    /// </summary>
    public bool CanDraw => !_request.IsReadOnly;

    /// <summary>The exact bytes that will be sent — the preview decodes these, nothing else.</summary>
    public ReadOnlyMemory<byte> PreviewBytes => _request.PreparedBytes;

    public int PreparedWidth => _request.PreparedWidth;

    public int PreparedHeight => _request.PreparedHeight;

    /// <summary>
    /// The text uses invariant culture, so the token count's thousands separator does not vary by
    /// locale. The Summary notification is raised by hand after Drawn changes, because this
    /// property is computed.
    /// </summary>
    public string Summary =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{PreparedWidth} × {PreparedHeight} · " +
            $"{VisualTokenMath.ForDimensions(PreparedWidth, PreparedHeight):N0} visual tokens · " +
            $"{Drawn.Count} box{(Drawn.Count == 1 ? string.Empty : "es")}");

    /// <summary>
    /// Boxes drawn this session, in display coordinates together with the display size they
    /// were drawn against.
    /// </summary>
    public ObservableCollection<DrawnRedaction> Drawn { get; } = [];

    /// <summary>
    /// The boxes to apply, translated to ORIGINAL-image coordinates — or null when the person
    /// cancelled. A drawn box is an intent, not a tuned fraction: it is scaled onto the original,
    /// outward to pixel edges, with a margin, clamped.
    /// </summary>
    public IReadOnlyList<RedactionRectangle>? Result { get; private set; }

    public Action? CloseRequested { get; set; }

    public void AddDrawn(double x, double y, double width, double height, double displayWidth, double displayHeight)
    {
        // Marks thinner than one display unit are dropped, and a zero or negative display size is
        // ignored because it would later be a divisor.
        if (IsReadOnly || width < 1 || height < 1 || displayWidth <= 0 || displayHeight <= 0)
        {
            return;
        }
        Drawn.Add(new DrawnRedaction(x, y, width, height, displayWidth, displayHeight));
        OnPropertyChanged(nameof(Summary));
        // HasDrawn is not raised here, unlike in Clear.
        ClearCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
    }

    public bool HasDrawn => Drawn.Count > 0;

    [RelayCommand(CanExecute = nameof(HasDrawn))]
    private void Clear()
    {
        Drawn.Clear();
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasDrawn));
        ClearCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Apply()
    {
        // Result is set before closing, so whatever handles the close can read it; it is non-null
        // after Apply and null after Cancel.
        Result = ToOriginalCoordinates();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Scales every drawn box onto the ORIGINAL image, falling back to the prepared size when
    /// the original size is unknown. OUTWARD conversion: the origin floors and the far edge
    /// ceilings (plus a margin of at least one scaled pixel), so the original-space box is never
    /// thinner than the drawn mark. Boxes are clamped to the image and degenerate ones skipped.
    /// </summary>
    public IReadOnlyList<RedactionRectangle> ToOriginalCoordinates()
    {
        // Zero or negative original sizes count as unknown, and the prepared size is used instead.
        int originalWidth = _request.OriginalWidth > 0 ? _request.OriginalWidth : _request.PreparedWidth;
        int originalHeight = _request.OriginalHeight > 0 ? _request.OriginalHeight : _request.PreparedHeight;
        var rectangles = new List<RedactionRectangle>(Drawn.Count);
        foreach (DrawnRedaction drawn in Drawn)
        {
            double scaleX = originalWidth / drawn.DisplayWidth;
            double scaleY = originalHeight / drawn.DisplayHeight;
            // The margin is one display unit scaled up, rounded up to a whole pixel. For example,
            // with an original 4000 wide shown at 800, scaleX is 5; a box at x=10 with width 20
            // becomes left 45 and right 155.
            int margin = (int)Math.Ceiling(scaleX);
            int verticalMargin = (int)Math.Ceiling(scaleY);
            int left = (int)Math.Floor(drawn.X * scaleX) - margin;
            int top = (int)Math.Floor(drawn.Y * scaleY) - verticalMargin;
            int right = (int)Math.Ceiling((drawn.X + drawn.Width) * scaleX) + margin;
            int bottom = (int)Math.Ceiling((drawn.Y + drawn.Height) * scaleY) + verticalMargin;
            // Clamping can collapse a box lying fully outside the image to zero size; such boxes
            // fail the check below and are skipped.
            left = Math.Clamp(left, 0, originalWidth);
            top = Math.Clamp(top, 0, originalHeight);
            right = Math.Clamp(right, 0, originalWidth);
            bottom = Math.Clamp(bottom, 0, originalHeight);
            if (right > left && bottom > top)
            {
                rectangles.Add(new RedactionRectangle(left, top, right - left, bottom - top));
            }
        }
        return rectangles;
    }
}
