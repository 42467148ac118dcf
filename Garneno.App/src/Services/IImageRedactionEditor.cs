/*
 * Edits redaction rectangles for an image request. The returned list is nullable.
 */
using Garneno.Llm.Attachments;

namespace Garneno.App.Services;

public interface IImageRedactionEditor
{
    Task<IReadOnlyList<RedactionRectangle>?> EditAsync(RedactionEditRequest request, CancellationToken cancellationToken = default);
}
