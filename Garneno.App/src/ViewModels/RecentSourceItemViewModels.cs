/*
 * Builds immutable display rows for recently opened items: a menu entry with an escaped header and
 * its command, and a richer row that also fixes a relative age label and a folder or page glyph.
 * Both constructors reject null text, command or automation id, but accept a null parameter. The
 * age label comes from caller-supplied times, so it never refreshes after construction.
 */
using System;
using System.Globalization;
using System.Windows.Input;

namespace Garneno.App.ViewModels;

public sealed class RecentProjectMenuItemViewModel
{
    public RecentProjectMenuItemViewModel(
        string header,
        ICommand command,
        object commandParameter,
        string automationId = "file.openRecent.item")
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(automationId);
        // Doubling each underscore keeps it literal where a single underscore would mark an access
        // key; PlainHeader keeps the unescaped text.
        Header = header.Replace("_", "__", StringComparison.Ordinal);
        PlainHeader = header;
        Command = command;
        CommandParameter = commandParameter;
        AutomationId = automationId;
    }

    public string Header { get; }

    public string PlainHeader { get; }

    public ICommand Command { get; }

    public object CommandParameter { get; }

    public string AutomationId { get; }
}

public sealed class RecentSourceItemViewModel
{
    public RecentSourceItemViewModel(
        string label,
        DateTimeOffset openedUtc,
        DateTimeOffset nowUtc,
        ICommand command,
        object commandParameter,
        string automationId,
        bool isProject)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(automationId);
        Label = label;
        OpenedUtc = openedUtc;
        AgeText = DescribeAge(openedUtc, nowUtc);
        Command = command;
        CommandParameter = commandParameter;
        AutomationId = automationId;
        IconGlyph = isProject ? "📁" : "📄";
    }

    public string Label { get; }

    public DateTimeOffset OpenedUtc { get; }

    public string AgeText { get; }

    public string IconGlyph { get; }

    public ICommand Command { get; }

    public object CommandParameter { get; }

    public string AutomationId { get; }

    internal static string DescribeAge(DateTimeOffset openedUtc, DateTimeOffset nowUtc)
    {
        TimeSpan elapsed = nowUtc - openedUtc;
        // An opening time later than now gets the day-and-month date rather than a negative count.
        if (elapsed < TimeSpan.Zero)
        {
            return openedUtc.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture);
        }

        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            // Truncates, so 90 seconds gives "1 minute ago" and 59.9 minutes gives "59 minutes
            // ago".
            int minutes = (int)elapsed.TotalMinutes;
            return string.Create(
                CultureInfo.CurrentCulture,
                $"{minutes} {(minutes == 1 ? "minute" : "minutes")} ago");
        }

        if (elapsed < TimeSpan.FromHours(24))
        {
            int hours = (int)elapsed.TotalHours;
            return string.Create(
                CultureInfo.CurrentCulture,
                $"{hours} {(hours == 1 ? "hour" : "hours")} ago");
        }

        // Any age from 24 up to 48 hours reads "yesterday", whatever the calendar day.
        if (elapsed < TimeSpan.FromHours(48))
        {
            return "yesterday";
        }

        // Under seven days shows the local weekday abbreviation, older shows day and month, both
        // in the current culture.
        return elapsed < TimeSpan.FromDays(7)
            ? openedUtc.ToLocalTime().ToString("ddd", CultureInfo.CurrentCulture)
            : openedUtc.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture);
    }
}
