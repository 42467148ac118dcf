using Garneno.App.ViewModels;
using Garneno.Core.Models;

namespace Garneno.App.Services;

/// <summary>
/// The Lila chat panel's <see cref="IReadOnlyList{T}"/> of <see cref="ChatMessageItem"/> → the
/// prompt assembler's <see cref="IReadOnlyList{T}"/> of <see cref="ChatTranscriptEntry"/> shape.
/// Kept here because the source ViewModel type lives in the App project; Garneno.Export must
/// keep zero knowledge of the App's UI types.
/// </summary>
public static class ChatTranscriptBuilder
{
    /// <summary>
    /// User messages map to user entries, Lila notices to notice entries and other Lila messages
    /// to assistant entries. Other cards and messages with empty or whitespace content are
    /// dropped at this seam so every caller agrees.
    /// </summary>
    public static IReadOnlyList<ChatTranscriptEntry> Build(IEnumerable<ChatMessageItem> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var entries = new List<ChatTranscriptEntry>();
        foreach (var message in messages)
        {
            var mapped = message.Kind switch
            {
                ChatItemKind.User => ((string Role, ChatTranscriptKind Kind)?)
                    ("user", ChatTranscriptKind.User),
                ChatItemKind.Lila when message.IsNotice => ("lila", ChatTranscriptKind.Notice),
                ChatItemKind.Lila => ("lila", ChatTranscriptKind.Assistant),
                _ => null, // Other cards — not chat exchange content.
            };
            // Unmapped kinds and blank content are skipped before merging, so a blank Lila row
            // never separates two assistant rows.
            if (mapped is not var (role, kind) || string.IsNullOrWhiteSpace(message.Content))
            {
                continue;
            }
            // CONSECUTIVE same-role merge: adjacent assistant rows fold into one, so the
            // transcript never carries consecutive assistant turns. Never crosses a USER row
            // or a notice.
            if (kind == ChatTranscriptKind.Assistant && entries.Count > 0
                && entries[entries.Count - 1] is { Kind: ChatTranscriptKind.Assistant } previous
                && string.Equals(previous.Role, role, StringComparison.Ordinal))
            {
                // Keeps the first row's timestamp; later rows contribute only text, separated by a
                // blank line.
                entries[entries.Count - 1] = previous with
                {
                    Content = previous.Content + "\n\n" + message.Content,
                };
                continue;
            }
            entries.Add(new ChatTranscriptEntry(message.Timestamp, role, message.Content, kind));
        }
        return entries;
    }
}
