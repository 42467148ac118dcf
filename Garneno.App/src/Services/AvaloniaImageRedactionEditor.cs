/*
 * Shows a modal redaction dialog over a window obtained from an injected accessor, then returns
 * whatever rectangles the dialog's view model holds once the dialog closes.
 */
using Avalonia.Controls;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Llm.Attachments;

namespace Garneno.App.Services;

public sealed class AvaloniaImageRedactionEditor : IImageRedactionEditor
{
    private readonly Func<TopLevel?> _topLevelAccessor;

    public AvaloniaImageRedactionEditor(Func<TopLevel?> topLevelAccessor)
    {
        ArgumentNullException.ThrowIfNull(topLevelAccessor);
        _topLevelAccessor = topLevelAccessor;
    }

    public async Task<IReadOnlyList<RedactionRectangle>?> EditAsync(
        RedactionEditRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The accessor is read on every call rather than at construction. If it yields null or a
        // TopLevel that is not a Window, the call throws instead of returning.
        if (_topLevelAccessor() is not Window owner)
        {
            throw new InvalidOperationException("No owner window is available to host the redaction editor.");
        }

        var vm = new RedactImageDialogViewModel(request);
        var dialog = new RedactImageDialog(vm);

        await dialog.ShowDialog(owner).ConfigureAwait(true);
        return vm.Result;
    }
}
