using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// One finding card of the findings panel: the card itself, its cited lines as badges (source
/// name and line number), its suggested questions, the text the Copy button puts on the
/// clipboard, and Ask LILA, which hands the card to the chat.
/// </summary>
public sealed partial class FindingCardViewModel : ObservableObject
{
    public FindingCardViewModel(FindingCard card, IReadOnlyList<LogSource> sources, Action<FindingCardViewModel>? askLila = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(sources);
        Card = card;
        // A citation whose source is not loaded keeps its id as the name, so the badge still shows
        // where it points.
        Citations = [.. card.Citations.Select(c => new CitationBadgeItem(
            sources.FirstOrDefault(s => s.Id == c.SourceId)?.DisplayName ?? c.SourceId.ToString(), c.LineNumber))];
        AskLilaCommand = new RelayCommand(() => askLila?.Invoke(this), () => askLila is not null);
    }

    public FindingCard Card { get; }

    public string Title => Card.Title;

    public string Icon => Card.Icon;

    /// <summary>The card's body (markdown).</summary>
    public string Detail => Card.MarkdownBody;

    public FindingSeverity Severity => Card.Severity;

    public bool IsCrossSource => Card.Scope == CardScope.CrossSource;

    public IReadOnlyList<CitationBadgeItem> Citations { get; }

    public IReadOnlyList<string> SuggestedQuestions => Card.SuggestedQuestions;

    public IRelayCommand AskLilaCommand { get; }

    /// <summary>False while a panel search is on and the card does not match it.</summary>
    [ObservableProperty]
    private bool _isSearchMatch = true;

    /// <summary>Title, body and citations as plain text.</summary>
    public string CopyText
    {
        get
        {
            var sb = new StringBuilder();
            sb.Append(Icon).Append(' ').AppendLine(Title).AppendLine().AppendLine(Detail);
            if (Citations.Count > 0)
            {
                sb.AppendLine().Append("Cited: ")
                    .AppendJoin(", ", Citations.Select(c => $"{c.SourceName}:{c.LineNumber}"))
                    .AppendLine();
            }

            return sb.ToString();
        }
    }

    /// <summary>True when the title or body holds <paramref name="text"/> (any case).</summary>
    public bool Matches(string text) =>
        Title.Contains(text, StringComparison.OrdinalIgnoreCase)
        || Detail.Contains(text, StringComparison.OrdinalIgnoreCase);
}
