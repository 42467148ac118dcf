using System.Globalization;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// User-facing update-cadence copy derived from
/// <see cref="GarnenoUpdateCheckRegistration.Cadence"/>, so the checkbox, tooltips,
/// and Settings page state the interval the build actually checks on.
/// </summary>
internal static class UpdateCadenceCopy
{
    /// <summary>
    /// The cadence as an interval phrase.
    /// </summary>
    public static string IntervalPhrase { get; } =
        Humanize(Garneno.App.UpdateCheck.GarnenoUpdateCheckRegistration.Cadence);

    /// <summary>"every four hours", for inline sentences.</summary>
    public static string EveryPhrase { get; } = "every " + IntervalPhrase;

    /// <summary>
    /// The Settings checkbox text.
    /// </summary>
    public static string CheckboxLabel { get; } = "Check for updates " + EveryPhrase;

    /// <summary>
    /// The Settings checkbox tooltip.
    /// </summary>
    public static string CheckboxTooltip { get; } =
        $"While Garneno for Veeam is running it checks {EveryPhrase} for new versions, and once shortly after launch. Each check sends only the current version, platform, and a daily-rotating IP hash — no personal data, no IP, no app content. Turning this off stops the background poll and blocks Check now as well.";

    /// <summary>
    /// The Settings page's intro copy.
    /// </summary>
    public static string PageIntro { get; } =
        $"Garneno for Veeam can check {EveryPhrase} for new versions and (in a future release) report anonymous crash and feature-usage signals back to NordeRix. Each surface is opt-in independently. The first-launch disclosure InfoBar walks through what's actually sent.";

    /// <summary>
    /// The Settings page's footer note, which carries the cadence too.
    /// </summary>
    public static string PageFooterNote { get; } =
        $"See the first-launch disclosure InfoBar (top of the main window) for the exact wire format. You can dismiss the InfoBar without enabling anything; the background check ({EveryPhrase}) defaults ON.";

    /// <summary>
    /// The first-launch disclosure's update clause.
    /// </summary>
    public static string DisclosureSentence { get; } =
        $"Garneno for Veeam checks {EveryPhrase} for new versions.";

    /// <summary>
    /// Inline explanation shown under the checkbox while it's off — the feature is dark, not
    /// merely manual.
    /// </summary>
    public static string DisabledExplanation { get; } =
        $"Automatic checks are off, and Check now is blocked while they are. Tick “{CheckboxLabel}” above, then Save, to turn them back on.";

    internal static string Humanize(TimeSpan cadence)
    {
        var ticks = cadence.Ticks;
        var invariant = CultureInfo.InvariantCulture;

        // Largest whole unit wins so "1 day" not "24 hours", "30 minutes" not "1800 seconds".
        if (ticks >= TimeSpan.TicksPerDay && ticks % TimeSpan.TicksPerDay == 0)
        {
            var days = ticks / TimeSpan.TicksPerDay;
            return days == 1 ? "day" : days.ToString(invariant) + " days";
        }
        if (ticks >= TimeSpan.TicksPerHour && ticks % TimeSpan.TicksPerHour == 0)
        {
            var hours = ticks / TimeSpan.TicksPerHour;
            return hours == 1 ? "hour" : hours.ToString(invariant) + " hours";
        }

        // Anything shorter than an hour, or not a whole number of hours, is rounded to minutes: 90
        // minutes gives "90 minutes", 30 seconds gives "1 minute" (so "every minute"), and 29
        // seconds gives "0 minutes".
        var minutes = (long)Math.Round(cadence.TotalMinutes, MidpointRounding.AwayFromZero);
        return minutes == 1 ? "minute" : minutes.ToString(invariant) + " minutes";
    }
}
