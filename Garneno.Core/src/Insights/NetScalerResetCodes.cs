using System.Globalization;

namespace Garneno.Core.Insights;

/// <summary>
/// The built-in reference decode for the <c>rst.window</c> code Citrix NetScaler stamps into externally
/// visible TCP resets at a fixed TCP frame-header location (ADC family: CTX200852 "Frequently asked
/// questions about the NetScaler appliance's reset codes … tcl.rst" / "… rst.window"). Codes in the 8000s
/// are the NetScaler kernel's internal <c>NSDBG_RST_*</c> families; codes in the 9000s are Citrix
/// <c>RST_USER_REASON</c> values. Entries below were checked against bundled or mirrored copies of the
/// vendor's code-definition tables: the Citrix NetScaler 12.0 global-variables reference (bundled
/// <c>KB_CTX200852_Reference.pdf</c> 2020-05-15 and mirrored <c>KB_CTX200852.pdf</c> 2025-07-11) and
/// support.citrix.com's mirror of the later combined global-variables + reset-window reference — which
/// <em>supersedes</em> some 2020 wording with later detail (notably 8209/8210: the superseded 2020
/// reference wrote <c>NSDBG_SEND_PKT</c> legacy packets again when the queue filled, where 2025 says
/// legacy packets are dropped and only own-packet retry is attempted). Deliberately the
/// <em>internal-family meaning only</em>:
/// per-code appliance context (idle-timeout defaults, monitor invocations, …) changes across releases
/// and is not embedded. Codes absent from this table
/// surface as an honest "not in the built-in reference table" caveat per row — never a guessed meaning
/// (FR-010). Pure reference data / pure functions (Constitution §I).
/// </summary>
/// <remarks>
/// A future admin-supplied code reference (a refinement spec) would resolve through this same
/// single-code lookup. This is Garneno's own description of a vendor's numeric convention (RT-3), not
/// vendor text. Sources: CTX200852 reference (2020-05-15 and 2025-07-11 revisions); <c>nstcpcommon.h</c>
/// <c>NSDBG_RST_*</c> (NetScaler kernel, for the internal families).
/// </remarks>
public static class NetScalerResetCodes
{
    /// <summary>
    /// Keys are rst.window codes and values are internal-family meanings only. Several codes share
    /// one meaning on purpose, so the lookup stays a direct single-code hit with no range logic. A
    /// code missing here is a real outcome that Describe reports as a caveat, so adding a guessed
    /// entry would replace that caveat with a false meaning.
    /// </summary>
    private static readonly Dictionary<int, string> Table = new()
    {
        [9700] = "RST forwarded from client or server — the appliance did not originate it",
        [9701] = "RST forwarded from client or server with ACK set — the appliance did not originate it",

        [9300] = "Vserver/service down or idle-zombie timeout cleanup",
        [9301] = "Vserver/service down or idle-zombie timeout cleanup",
        [9302] = "Vserver/service down or idle-zombie timeout cleanup",
        [9303] = "Vserver/service down or idle-zombie timeout cleanup",

        [8211] = "Idle/zombie timer cleanup",
        [9855] = "\"For HTTP/SSL vservers, SO threshold has reached\" (CTX200852 wording; \"SO\" unexpanded there)",

        [9800] = "Monitor-probe connection reset",
        [9811] = "SSL fatal alert sent, then reset",
        [9952] = "SSL fatal alert received from the peer, then reset",
        [9816] = "Bad SSL record",
        [9818] = "Bad SSL header",
        [9833] = "Fatal SSL error",

        [9817] = "Connection flushed — SSL certificate/cipher/config changed mid-flight",
        [9822] = "Connection flushed — SSL certificate/cipher/config changed mid-flight",
        [9827] = "Connection flushed — SSL certificate/cipher/config changed mid-flight",
        [9848] = "Connection flushed — SSL certificate/cipher/config changed mid-flight",
        [9814] = "Policy-engine action RESET matched the request or response",
        [9830] = "Session matched an ACL DENY rule",
        [9821] = "SSL feature disabled — connections flushed",
        [9903] = "GSLB feature disabled — connections flushed",
        [9890] = "Rewrite feature disabled, or missing dynamic processing context (LUA)",

        [8201] = "Packet on an already-closed socket",
        [8202] = "No PCB and the SYN cookie had expired",
        [8208] = "More than the configured number of duplicate retransmissions",
        [9100] = "Orphan HTTP connection — transaction stopped mid-flight, reset after timeout",
        [9201] = "Server response belonging to a previous transaction on a reused connection",
        [9212] = "Invalid HTTP request",
        [9304] = "NSDBG_RST_LINK_GIVEUPS — CTX200852 states only \"might be part of a backend-persistence mechanism … to free resources\"",
        [8209] = "Could not allocate memory for the packet",

        [9824] = "AAA orphan-connection reset",
        [9825] = "GSLB MEP version mismatch",
        [9829] = "GSLB remote site down or unreachable",
        [9849] = "GSLB site configuration conflict",
    };

    /// <summary>How many distinct codes the built-in reference decodes.</summary>
    public static int Count => Table.Count;

    /// <summary>The built-in meaning for a NetScaler <c>rst.window</c> code, or <c>false</c> when the code
    /// is absent from the table (that is a real outcome — never a guessed meaning, FR-010).</summary>
    public static bool TryDescribe(int window, out string meaning) => Table.TryGetValue(window, out meaning!);

    /// <summary>
    /// One tally row rendered for a caption or the inspector: the code with its share of the total window
    /// resets, joined to the built-in meaning — or, for a code the table does not carry, an honest
    /// "not in the built-in reference table" caveat (FR-010). <paramref name="totalResets"/> is the
    /// capture-wide reset count, <em>already computed by the caller</em> (FLA §5.3's pure-function
    /// framing has no Core-owned reset predicate, the existing views already hold this total, and the
    /// tally is not capped so the caller's sum is exact). <paramref name="totalResets"/> of zero yields 0%.
    /// </summary>
    public static string Describe(RstWindowCount row, long totalResets)
    {
        // The null check runs before the share arithmetic, because row.Resets and row.Window are
        // read straight after it.
        ArgumentNullException.ThrowIfNull(row);
        // A zero or negative total yields a 0 share rather than dividing by zero and producing NaN
        // or infinity. For example, 3 resets of 400 gives 0.0075, which renders as 0.75%.
        double share = totalResets > 0 ? (double)row.Resets / totalResets : 0;
        // An unknown code takes the caveat branch and is never given a meaning, so the prefix
        // "CTX200852:" appears only on decoded rows.
        string caveat = TryDescribe(row.Window, out var meaning)
            ? "CTX200852: " + meaning
            : "not in the built-in CTX200852 reference table (decode against the full Citrix table)";
        // Invariant culture keeps the N0 grouping and the P2 percent sign fixed whatever the host
        // culture is. For example, 1234 resets at 0.5 render as "1,234 resets (50.00%)". Exactly
        // one reset takes the singular word "reset".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"window {row.Window} — {row.Resets:N0} {(row.Resets == 1 ? "reset" : "resets")} ({share:P2}) — {caveat}");
    }
}
