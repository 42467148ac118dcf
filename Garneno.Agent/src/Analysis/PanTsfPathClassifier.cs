using System;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Classifies a file by its path within a PAN-OS techsupport bundle, identifying which daemon or
/// subsystem produced the content and whether structured field extraction applies. Used alongside
/// <c>globs:</c> matching: both methods classify a file into a class, and a class-specific extractor
/// replaces the generic summary for that class.
/// See also: https://live.paloaltonetworks.com/t5/general-topics/manual-techsupport/td-p/668403
/// </summary>
public static class PanTsfPathClassifier
{
    /// <summary>Class label for PAN-OS techsupport <c>dp-monitor</c> snapshots.</summary>
    public const string DpMonitorLabel = "PAN-OS techsupport dp-monitor";

    /// <summary>Class label for PAN-OS techsupport <c>ms.log</c> (management server) entries.</summary>
    public const string MsLabel = "PAN-OS techsupport ms.log";

    /// <summary>Class label for PAN-OS techsupport <c>configd</c> (configuration daemon) entries.</summary>
    public const string ConfigdLabel = "PAN-OS techsupport configd";

    /// <summary>Class label for PAN-OS techsupport <c>routed</c> (routing daemon) entries.</summary>
    public const string RoutedLabel = "PAN-OS techsupport routed";

    /// <summary>Class label for PAN-OS techsupport <c>ikemgr</c> (IKE/IPsec daemon) entries.</summary>
    public const string IkemgrLabel = "PAN-OS techsupport ikemgr";

    /// <summary>Class label for any other PAN-OS techsupport bundle file not matched above.</summary>
    public const string BundleLabel = "PAN-OS techsupport bundle";

    /// <summary>
    /// Compared against the lowercased path, so this marker must stay lowercase.
    /// </summary>
    private const string PanLogDirectoryMarker = "/var/log/pan/";

    /// <summary>
    /// Attempts to classify <paramref name="filePath"/> as a PAN-OS techsupport file.
    /// Returns the class label and a human-readable hint, or <see langword="null"/> when the path
    /// is not a recognized bundle file (the caller should fall through to generic handling).
    /// </summary>
    public static (string Label, string Hint)? TryClassify(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Normalize separators and ensure a leading slash so the /var/log/pan/ marker
        // is matched even when the runbook glob produces a relative path.
        var normalized = ("/" + filePath.Replace('\\', '/').TrimStart('/')).ToLowerInvariant();

        // Extract the bare filename for basename-specific checks.
        var lastSlash = normalized.LastIndexOf('/');
        // With no slash, lastSlash is -1 and the whole string is kept. A trailing slash gives an
        // empty basename, which matches no prefix.
        var basename = normalized[(lastSlash + 1)..];

        // The dp-monitor check runs before the directory check, so a dp-monitor file is classified
        // wherever it sits in the bundle, not only under /var/log/pan/.
        if (basename.StartsWith("dp-monitor", StringComparison.Ordinal))
            return (DpMonitorLabel, "PAN-OS dataplane self-telemetry snapshots (techsupport dp-monitor).");

        // Any other file outside /var/log/pan/ returns null, so the caller falls back to generic
        // handling instead of receiving BundleLabel.
        if (!normalized.Contains(PanLogDirectoryMarker, StringComparison.Ordinal))
            return null;

        // These are prefix matches on the lowercased basename, so rotated or suffixed names like
        // "ms.log.1" or "configd.log" land in the same class. The first prefix that matches wins.
        if (basename.StartsWith("ms.log", StringComparison.Ordinal))
            return (MsLabel, "PAN-OS management server daemon log (techsupport ms.log).");

        if (basename.StartsWith("configd", StringComparison.Ordinal))
            return (ConfigdLabel, "PAN-OS configuration daemon log — commit/config history (techsupport configd).");

        if (basename.StartsWith("routed", StringComparison.Ordinal))
            return (RoutedLabel, "PAN-OS routing daemon log (techsupport routed).");

        if (basename.StartsWith("ikemgr", StringComparison.Ordinal))
            return (IkemgrLabel, "PAN-OS IKE/IPsec daemon log (techsupport ikemgr).");

        // Any file under /var/log/pan/ that matches none of the prefixes above still counts as
        // part of the bundle.
        return (BundleLabel, "PAN-OS techsupport bundle internal (device diagnostic snapshot).");
    }
}
