using System;
using Garneno.Core.Insights;

namespace Garneno.App.ViewModels;

/// <summary>
/// A request to hand one capture observation, together with the name of its source, onward.
/// </summary>
public sealed class CaptureObservationHandoffRequestedEventArgs(
    string sourceName,
    CaptureObservation observation) : EventArgs
{
    /// <summary>
    /// The source name travels beside the observation, which does not carry its source itself.
    /// </summary>
    public string SourceName { get; } = sourceName;

    public CaptureObservation Observation { get; } = observation;
}
