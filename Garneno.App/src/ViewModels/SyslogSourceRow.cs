using Garneno.Core.Syslog;

namespace Garneno.App.ViewModels;

/// <summary>
/// One row in the syslog sources table. Wraps a Core
/// <see cref="SyslogSourceStat"/> plus the derived "Rate" column the
/// recv-rate widget computes once per refresh tick. Display strings
/// are pre-formatted so the virtualising DataGrid doesn't re-format
/// on every repaint.
/// </summary>
public sealed class SyslogSourceRow
{
    public SyslogSourceRow(SyslogSourceStat stat, double ratePerSecond)
    {
        ArgumentNullException.ThrowIfNull(stat);

        Address = stat.Address;
        // Any transport other than Tcp is labelled UDP.
        Transport = stat.LastTransport == SyslogTransport.Tcp ? "TCP" : "UDP";
        Count = stat.Count;
        // Invariant culture keeps separators fixed across locales, e.g. 1234567 becomes
        // "1,234,567".
        CountDisplay = stat.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        RatePerSecond = ratePerSecond;
        // One decimal place, so 12.36 shows as "12.4/s".
        RateDisplay = ratePerSecond.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "/s";
        // Shown in UTC whatever the stored offset, and the date part is dropped.
        FirstSeenDisplay = stat.FirstSeenUtc.UtcDateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        LastSeenDisplay = stat.LastSeenUtc.UtcDateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Address { get; }
    public string Transport { get; }
    public long Count { get; }
    public string CountDisplay { get; }
    public double RatePerSecond { get; }
    public string RateDisplay { get; }
    public string FirstSeenDisplay { get; }
    public string LastSeenDisplay { get; }
}
