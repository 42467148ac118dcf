namespace Garneno.Config.Lenses;

/// <summary>Which value form an address object carries.</summary>
public enum AddressObjectKind
{
    /// <summary>
    /// Zero default, so an uninitialised value reads as Unknown.
    /// </summary>
    Unknown = 0,

    IpNetmask = 1,

    IpRange = 2,

    IpWildcard = 3,

    Fqdn = 4,
}
