using System.Globalization;

namespace Garneno.App.ViewModels;

/// <summary>
/// One packet in the syslog tail: a <see cref="Display"/> string composed
/// once at construction (time · sender · transport · text) so rendering
/// never re-composes it.
/// </summary>
public sealed class SyslogTailRow
{
    /// <summary>
    /// Composes the display string once at construction.
    /// </summary>
    public SyslogTailRow(DateTimeOffset receivedAtUtc, string address, string transport, string text)
    {
        // Time is taken from the UTC date, not local time, and formatted with the invariant
        // culture, so the tail column is the same on every machine. Only the time of day is kept.
        TimeDisplay = receivedAtUtc.UtcDateTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        Address = address;
        Transport = transport;
        Text = text;
        // The display string is built once here. All parts are stored as given, so later changes
        // to them cannot make Display go stale.
        Display = string.Create(CultureInfo.InvariantCulture,
            $"{TimeDisplay}  {address}  {transport}  {text}");
    }

    /// <summary>
    /// Gets the formatted HH:mm:ss.fff timestamp shown in the tail row.
    /// </summary>
    public string TimeDisplay { get; }

    /// <summary>
    /// Gets the remote endpoint address shown in the tail row.
    /// </summary>
    public string Address { get; }

    /// <summary>
    /// Gets the transport label.
    /// </summary>
    public string Transport { get; }

    /// <summary>
    /// Gets the raw syslog line text.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Gets the composed display string combining time, address, transport, and text.
    /// </summary>
    public string Display { get; }
}
