using System;

namespace NordeRix.Argus;

/// <summary>
/// Semantic Versioning 2.0.0 parser + comparator. Build metadata (+xxx)
/// is ignored for comparison so a release that differs only in build
/// hash is not considered "newer".
/// </summary>
public sealed class SemVer
{
    public int      Major         { get; }
    public int      Minor         { get; }
    public int      Patch         { get; }
    public string?  PreRelease    { get; }

    private SemVer(int major, int minor, int patch, string? preRelease)
    {
        Major      = major;
        Minor      = minor;
        Patch      = patch;
        PreRelease = preRelease;
    }

    /// <summary>
    /// Parses a SemVer-2.0.0-shaped string ("1.4.2-rc.1+build.17").
    /// Accepts optional leading 'v'. Returns false if malformed.
    /// </summary>
    public static bool TryParse(string? input, out SemVer? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(input)) return false;

        ReadOnlySpan<char> s = input.AsSpan().Trim();
        if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V'))
            s = s[1..];

        // Build metadata is cut before the dash search, so a '-' inside "+build-7" is not taken as
        // a pre-release.
        int plus = s.IndexOf('+');
        if (plus >= 0) s = s[..plus];

        string? preRelease = null;
        // Only the first dash splits. Later dashes stay in the pre-release, so "1.0.0-rc-1" gives
        // "rc-1".
        int dash = s.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = s[(dash + 1)..].ToString();
            s          = s[..dash];
            // A trailing bare '-', as in "1.0.0-", is malformed.
            if (preRelease.Length == 0) return false;
        }

        string[] parts = s.ToString().Split('.');
        if (parts.Length != 3) return false;

        // NumberStyles.None rejects signs, spaces and separators. Leading zeros are accepted ("01"
        // reads as 1), and values above int.MaxValue fail.
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int major)) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int minor)) return false;
        if (!int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int patch)) return false;

        version = new SemVer(major, minor, patch, preRelease);
        return true;
    }

    public static SemVer Parse(string input)
    {
        if (!TryParse(input, out SemVer? v) || v is null)
            throw new FormatException($"Invalid SemVer: '{input}'");
        return v;
    }

    /// <summary>
    /// 3-way comparison ignoring build metadata. Pre-release sorts before
    /// corresponding release ("1.0.0-rc.1" &lt; "1.0.0").
    /// </summary>
    public static int Compare(SemVer a, SemVer b)
    {
        int cmp = a.Major.CompareTo(b.Major);
        if (cmp != 0) return cmp;
        cmp = a.Minor.CompareTo(b.Minor);
        if (cmp != 0) return cmp;
        cmp = a.Patch.CompareTo(b.Patch);
        if (cmp != 0) return cmp;

        // Equal numeric core — release > pre-release
        if (a.PreRelease is null && b.PreRelease is null) return 0;
        if (a.PreRelease is null) return 1;   // release > pre-release
        if (b.PreRelease is null) return -1;

        return ComparePreRelease(a.PreRelease, b.PreRelease);
    }

    /// <summary>
    /// Pre-release identifier comparison per SemVer 2.0.0 §11.
    /// Identifiers separated by '.' compared elementwise; numeric &lt; alphanumeric.
    /// </summary>
    private static int ComparePreRelease(string a, string b)
    {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        int n = Math.Min(pa.Length, pb.Length);

        for (int i = 0; i < n; i++)
        {
            // An identifier too large for int fails TryParse, so it is treated as alphanumeric and
            // sorts above every numeric one.
            bool aNum = int.TryParse(pa[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int ai);
            bool bNum = int.TryParse(pb[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int bi);

            if (aNum && bNum)
            {
                int c = ai.CompareTo(bi);
                if (c != 0) return c;
            }
            else if (aNum)  { return -1; }   // numeric < alphanumeric
            else if (bNum)  { return  1; }
            else
            {
                // Ordinal comparison, so uppercase sorts before lowercase ("RC" < "rc").
                int c = string.CompareOrdinal(pa[i], pb[i]);
                if (c != 0) return c;
            }
        }

        // All compared parts equal — fewer fields sort lower
        return pa.Length.CompareTo(pb.Length);
    }

    public bool IsNewerThan(SemVer other) => Compare(this, other) > 0;

    public override string ToString()
        => PreRelease is null
            ? $"{Major}.{Minor}.{Patch}"
            : $"{Major}.{Minor}.{Patch}-{PreRelease}";

    // Helpers used by callers comparing a single string against an SDK-baked constant.
    public static string StripBuildMetadata(string? version)
    {
        // Null becomes an empty string. An empty string is returned as is.
        if (string.IsNullOrEmpty(version)) return version ?? string.Empty;
        int plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }
}
