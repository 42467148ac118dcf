using System;
using System.Collections.Generic;
using Garneno.Core.Parsing.Evtx;

namespace Garneno.Core.Analysis;

/// <summary>
/// Static, pure map from a Windows Event Log <c>Channel</c> or provider
/// name to a vocabulary subtype label.
///
/// This answers exactly one question: "given a known channel/provider,
/// what should the emitted <c>Subtype</c> be?" It is deliberately
/// pure — no I/O — so the dictionary mapping is testable in isolation.
///
/// ACTIVE DIRECTORY: there is no dedicated AD channel in the Windows
/// vocabulary — Active Directory events live in the standard "Security"
/// channel. The "active directory" subtype is therefore derived, not
/// channel-keyed: see <see cref="SubtypeLabelFor"/>.
/// </summary>
public static class WindowsEventChannelMap
{
    /// <summary>
    /// Windows Event Log "Security" channel — "subtype":"windows security".
    /// </summary>
    public const string SecurityLabel = "windows security";

    /// <summary>
    /// Windows Event Log "System" channel — "subtype":"windows system".
    /// </summary>
    public const string SystemLabel = "windows system";

    /// <summary>
    /// Windows Event Log "Application" channel — "subtype":"windows application".
    /// </summary>
    public const string ApplicationLabel = "windows application";

    /// <summary>
    /// "Microsoft-Windows-WLAN-AutoConfig/Operational" channel —
    /// "subtype":"windows wlan".
    /// </summary>
    public const string WlanLabel = "windows wlan";

    /// <summary>
    /// Active Directory — no dedicated channel; derived by
    /// <see cref="SubtypeLabelFor"/> from Security-channel 4776/4768/4769
    /// Kerberos density or a DirectoryService/DFSR provider signal.
    /// </summary>
    public const string ActiveDirectoryLabel = "active directory";

    /// <summary>
    /// Catch-all label for a channel no dictionary recognises.
    /// </summary>
    public const string UnknownChannelLabel = "windows eventlog unknown channel";

    // === Active Directory derivation thresholds ============================

    /// <summary>
    /// Minimum 4768/4769/4776 count within a sample for the kerberos signal
    /// to matter.
    /// </summary>
    private const int KerberosMinCount = 3;

    /// <summary>
    /// Density threshold: the 4768/4769/4776 count must reach at least 1/20
    /// of the sampled records for the Kerberos signal to route to Active
    /// Directory.
    /// </summary>
    private const int KerberosDensityDivisor = 20;

    // === Winning dictionaries ================================================

    /// <summary>
    /// Exact match, OrdinalIgnoreCase against
    /// <see cref="EvtxChannelProbeResult.DominantChannel"/>.
    /// </summary>
    private static readonly Dictionary<string, string> ChannelLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Security"] = SecurityLabel,
        ["System"] = SystemLabel,
        ["Application"] = ApplicationLabel,
        ["Microsoft-Windows-WLAN-AutoConfig/Operational"] = WlanLabel,
        ["Directory Service"] = ActiveDirectoryLabel,
        ["DFS Replication"] = ActiveDirectoryLabel,
    };

    /// <summary>
    /// Exact match, OrdinalIgnoreCase against each entry of
    /// <see cref="EvtxChannelProbeResult.Providers"/> —
    /// fallback for records with an empty/absent <c>&lt;Channel&gt;</c>.
    /// A probe result whose distinct providers would imply two DIFFERENT
    /// subtypes resolves to neither (see <see cref="SubtypeLabelFor"/>).
    /// </summary>
    private static readonly Dictionary<string, string> ProviderLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft-Windows-WLAN-AutoConfig"] = WlanLabel,
        ["Microsoft-Windows-Security-Auditing"] = SecurityLabel,
        ["NTDS"] = ActiveDirectoryLabel,
        ["NTDS General"] = ActiveDirectoryLabel,
        ["NTDS ISAM"] = ActiveDirectoryLabel,
        ["NTDS KCC"] = ActiveDirectoryLabel,
        ["NTDS Replication"] = ActiveDirectoryLabel,
        ["Microsoft-Windows-ActiveDirectory_DomainService"] = ActiveDirectoryLabel,
        ["DFSR"] = ActiveDirectoryLabel,
    };

    /// <summary>
    /// Maps a raw <c>&lt;Channel&gt;</c> value (case-insensitive)
    /// to its vocabulary subtype name, or <see langword="null"/> when the
    /// channel is absent/unknown — useful for single-record callers.
    /// </summary>
    public static string? SubtypeLabelForChannel(string? channel)
    {
        // The length check keeps an empty channel from reaching the dictionary; together with the
        // null check it sends absent channels to the provider fallback.
        if (channel is { Length: > 0 } && ChannelLabels.TryGetValue(channel, out var label))
            return label;

        return null;
    }

    /// <summary>
    /// Maps a raw <c>&lt;Provider Name=...&gt;</c> value (case-insensitive)
    /// to its vocabulary subtype name, or <see langword="null"/> when the
    /// provider is absent/unknown.
    /// </summary>
    public static string? SubtypeLabelForProvider(string? provider)
    {
        // Same guard as the channel lookup: null or empty provider names map to null instead of
        // being looked up.
        if (provider is { Length: > 0 } && ProviderLabels.TryGetValue(provider, out var label))
            return label;

        return null;
    }

    /// <summary>
    /// Resolves one mixed-channel fixture's probe result to a single
    /// vocabulary subtype, or <c>null</c> when none applies (caller decides
    /// what to do with it).
    ///
    /// Resolution order:
    /// 1. <see cref="EvtxChannelProbeResult.DominantChannel"/> via
    ///    <see cref="SubtypeLabelForChannel"/>, with the AD reroute of
    ///    Security-channel Kerberos density (see class remarks) winning
    ///    over a bare "windows security" result.
    /// 2. No channel resolved (absent/unknown): every distinct provider in
    ///    <see cref="EvtxChannelProbeResult.Providers"/> is checked through
    ///    <see cref="SubtypeLabelForProvider"/>.
    /// </summary>
    public static string? SubtypeLabelFor(EvtxChannelProbeResult probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Computed before the channel lookup because both the channel path and the provider path
        // may reroute a Security result.
        var hasActiveDirectorySignal = HasActiveDirectorySignal(probe);

        var channelLabel = SubtypeLabelForChannel(probe.DominantChannel);
        if (channelLabel is not null)
        {
            // A Security-channel result carrying the AD signal reroutes —
            // DirectoryService/DFSR channel results are already
            // "active directory" directly and never need this.
            return string.Equals(channelLabel, SecurityLabel, StringComparison.Ordinal) && hasActiveDirectorySignal
                ? ActiveDirectoryLabel
                : channelLabel;
        }

        string? resolved = null;
        // Reached only when the dominant channel is empty, null or not in the channel map. An
        // empty provider list leaves resolved null, so the method returns null.
        foreach (var provider in probe.Providers)
        {
            var label = SubtypeLabelForProvider(provider);
            // Unrecognised providers are skipped rather than counted as conflicts, so one known
            // provider among unknown ones still decides the label.
            if (label is null)
                continue;

            // Two DIFFERENT providers implying two DIFFERENT subtypes resolve
            // to neither — never a fabricated merge.
            if (resolved is not null && !string.Equals(resolved, label, StringComparison.Ordinal))
                return null;

            resolved = label;
        }

        // The reroute also applies when Security was reached through the provider fallback, so a
        // channel-less sample from the security auditing provider plus an NTDS provider would
        // already have returned null above; only a lone Security provider with dense Kerberos
        // events lands here.
        return string.Equals(resolved, SecurityLabel, StringComparison.Ordinal) && hasActiveDirectorySignal
            ? ActiveDirectoryLabel
            : resolved;
    }

    /// <summary>
    /// True when the probe's 4768/4769/4776 count clears the density
    /// threshold (see <see cref="KerberosDensityDivisor"/>), OR its sampled
    /// distinct providers include a DirectoryService/DFSR provider —
    /// the Active Directory derivation signal.
    /// </summary>
    private static bool HasActiveDirectorySignal(EvtxChannelProbeResult probe)
    {
        // Both gates must pass: at least 3 ticket events, and count × 20 ≥ records sampled. With
        // 200 records sampled, 10 events (10 × 20 = 200) qualify but 9 do not; a 40-record sample
        // still needs 3, not 2. Multiplying avoids integer-division truncation of the ratio.
        if (probe.KerberosTicketEvents >= KerberosMinCount &&
            probe.KerberosTicketEvents * KerberosDensityDivisor >= probe.RecordsSampled)
            return true;

        // Any single directory-service provider in the sample is enough, even when the Kerberos
        // count is zero or below the density bar.
        foreach (var provider in probe.Providers)
        {
            if (SubtypeLabelForProvider(provider) == ActiveDirectoryLabel)
                return true;
        }

        return false;
    }
}
