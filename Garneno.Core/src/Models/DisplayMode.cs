namespace Garneno.Core.Models;

/// <summary>The zone timestamps are shown in (and the settings' stored display preference).</summary>
public enum DisplayMode
{
    Utc,
    Local,
    Custom,
    Inferred,
    Light,
}
