using System;
using System.Globalization;

namespace Garneno.App.ViewModels;

/// <summary>
/// <see cref="TimeZoneInfo"/> paired with the label the picker should render for it.
/// Exists so the UI shows readable labels (e.g. <c>America/Chicago (UTC−06:00)</c>)
/// instead of the framework's verbose <see cref="TimeZoneInfo.DisplayName"/>
/// (<c>(UTC-06:00) Central Time (US &amp; Canada)</c>). The offset is evaluated via
/// <see cref="TimeZoneInfo.GetUtcOffset(DateTimeOffset)"/> against
/// <c>DateTimeOffset.UtcNow</c> at construction.
/// </summary>
public sealed record TimezoneOption
{
    public TimeZoneInfo Zone { get; }

    public string Id { get; }

    public string DisplayLabel { get; }

    /// <param name="zone">Must be non-null.</param>
    public TimezoneOption(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        Zone = zone;
        Id = zone.Id;
        // The offset reflects today's daylight rule, so a label built in winter can differ from
        // one built in summer.
        TimeSpan offset = zone.GetUtcOffset(DateTimeOffset.UtcNow);
        // The sign comes from the whole offset so that -00:30 still shows a minus; hours and
        // minutes are printed as absolute values, e.g. -5:30 gives "−05:30".
        string sign = offset.Ticks < 0 ? "−" : "+";
        DisplayLabel = string.Create(
            CultureInfo.InvariantCulture,
            $"{zone.Id} (UTC{sign}{Math.Abs(offset.Hours):D2}:{Math.Abs(offset.Minutes):D2})");
    }
}
