using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// One entry in the severity facet: an available <see cref="FindingSeverity"/> with its findings
/// count, or — at <see langword="null"/> — the entry for all levels.
/// </summary>
public sealed class SeverityFacetItem
{
public SeverityFacetItem(FindingSeverity? severity, int count, bool isActive, Action<FindingSeverity?> select)
{
ArgumentNullException.ThrowIfNull(select);
Severity = severity;
Count = count;
IsActive = isActive;
Label = string.Create(
CultureInfo.InvariantCulture, $"{(severity is null ? "All" : severity.Value.ToString())} ({count})");
// The lambda captures the severity, so each item's command selects its own level, or all levels
// when null.
SelectCommand = new RelayCommand(() => select(severity));
}

/// <summary>The severity this row selects; <see langword="null"/> selects all levels.</summary>
public FindingSeverity? Severity { get; }
public int Count { get; }
public bool IsActive { get; }
public string Label { get; }
public IRelayCommand SelectCommand { get; }
}
