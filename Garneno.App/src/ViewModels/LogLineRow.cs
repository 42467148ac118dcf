using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Core.Models;
using System.Globalization;
using System.Windows.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// One line in a merged log view — the <see cref="LogLine"/> plus the human bits
/// the UI actually binds to: a source label, a locale-stable timestamp string,
/// and an operator note.
/// </summary>
public sealed partial class LogLineRow : ObservableObject
{
    public LogLineRow(LogLine line, string sourceName)
    {
        // Only the line is checked; sourceName is stored as given, even null.
        ArgumentNullException.ThrowIfNull(line);
        Source = line;
        LineNumber = line.Ref.LineNumber;
        SourceName = sourceName;
        Text = line.Text;
        Severity = line.Severity;
        // Invariant culture with a fixed pattern keeps timestamps identical on every locale, e.g.
        // 13:05:09.007 on a 24-hour clock; a missing timestamp shows an em dash.
        TimestampDisplay = line.TimestampUtc.HasValue
            ? line.TimestampUtc.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            : "—";
        LevelDisplay = line.Severity?.ToString() ?? "—";
        // Formatted invariantly so 42 always reads "T42", whatever the UI culture.
        TemplateDisplay = line.TemplateId.HasValue
            ? string.Create(CultureInfo.InvariantCulture, $"T{line.TemplateId.Value}")
            : "—";
    }

    public long LineNumber { get; }
    public string SourceName { get; }
    public string TimestampDisplay { get; }
    public string LevelDisplay { get; }
    public Severity? Severity { get; }
    public string TemplateDisplay { get; }
    public string Text { get; }

    /// <summary>Which known source this row came from — used to pick its display colour.</summary>
    public int SourceAccentIndex { get; init; }

    internal LogLine Source { get; }

    /// <summary>Optional operator note for this row.</summary>
    [ObservableProperty]
    private string _note = string.Empty;

    public ICommand? ExplainCommand { get; init; }
    public ICommand? InvestigateCommand { get; init; }
}
