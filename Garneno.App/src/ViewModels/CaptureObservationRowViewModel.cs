/*
 * Wraps one capture observation and its source name as read-only display text for a list row. The
 * metrics line is built once in the constructor; the other texts are rebuilt from the observation
 * on each read.
 */
using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Core.Insights;

namespace Garneno.App.ViewModels;

public sealed class CaptureObservationRowViewModel : ObservableObject
{
    public CaptureObservationRowViewModel(string sourceName, CaptureObservation observation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        ArgumentNullException.ThrowIfNull(observation);

        SourceName = sourceName;
        Observation = observation;
        // Each metric becomes "Name = value unit", joined by three spaces, and the unit is dropped
        // only when it is "count". For example, a "share" metric of 0.1234 reads "12.34 % share".
        NumbersDisplay = string.Join(
            "   ",
            observation.Metrics.Select(m => $"{m.Name} = {FormatValue(m)}{(string.Equals(m.Unit, "count", StringComparison.Ordinal) ? string.Empty : " " + m.Unit)}"));
    }

    public string SourceName { get; }

    public CaptureObservation Observation { get; }

    public string Key => Observation.Key;

    public string Statement => Observation.Statement;

    public string Coverage => Observation.Coverage;

    public string SalienceDisplay => string.Create(CultureInfo.InvariantCulture, $"salience {Observation.Salience}");

    public string HeaderDisplay => $"{Observation.Key} · {SourceName}";

    public string NumbersDisplay { get; }

    public bool HasEvidence => Observation.Evidence.Count > 0;

    public string EvidenceDisplay => string.Join(Environment.NewLine, Observation.Evidence);

    private static string FormatValue(ObservationMetric metric)
    {
        if (string.Equals(metric.Unit, "share", StringComparison.Ordinal))
        {
            return metric.Value.ToString("P2", CultureInfo.InvariantCulture);
        }

        // Whole values get thousands separators and no decimals; other values keep at most six
        // significant digits.
        return metric.IsWholeNumberForDisplay
            ? metric.Value.ToString("N0", CultureInfo.InvariantCulture)
            : metric.Value.ToString("G6", CultureInfo.InvariantCulture);
    }
}
