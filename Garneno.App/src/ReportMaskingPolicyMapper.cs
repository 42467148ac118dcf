using Garneno.Export;
using Garneno.Privacy;
using Garneno.Storage.Settings;

namespace Garneno.App;

/// <summary>
/// Mapper — converts application <see cref="AppSettings"/> report-mask choices into
/// a <see cref="ReportMaskingPolicy"/> for safe export. The export package stays independent
/// of the app shell; only this composition root sees both sides.
///
/// Each token type's per-run mask comes from its Report-Mask field. When that field is neither
/// "On" nor "Off" the type is resolved via the tokenization action: any non-Off action means sensitive.
/// </summary>
public static class ReportMaskingPolicyMapper
{
    public static ReportMaskingPolicy FromSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var ipv4 = Resolve(settings.Ipv4ReportMask, settings.Ipv4Action);
        var ipv6 = Resolve(settings.Ipv6ReportMask, settings.Ipv6Action);
        var fqdn = Resolve(settings.FqdnReportMask, settings.FqdnAction);

        return new ReportMaskingPolicy(
            new Dictionary<TokenType, bool>
            {
                [TokenType.Ipv4] = ipv4,
                [TokenType.Ipv6] = ipv6,
                [TokenType.Fqdn] = fqdn,
                [TokenType.Hostname] = Resolve(settings.HostnameReportMask, "Tokenize"),
                [TokenType.Email] = Resolve(settings.EmailReportMask, "Tokenize"),
            },
            null);
    }

    /// <summary>
    /// Exact, case-sensitive match: only "On" forces masking and only "Off" forces it off. Any
    /// other value, including null, empty or "on", falls back to the tokenization action.
    /// </summary>
    private static bool Resolve(string reportMask, string tokenizationAction) => reportMask switch
    {
        "On" => true,
        "Off" => false,
        _ => IsSensitive(tokenizationAction),
    };

    /// <summary>
    /// Ordinal match, so only the exact "Off" counts as not sensitive. A null action is sensitive.
    /// </summary>
    private static bool IsSensitive(string tokenizationAction) =>
        !string.Equals(tokenizationAction, "Off", StringComparison.Ordinal);
}
