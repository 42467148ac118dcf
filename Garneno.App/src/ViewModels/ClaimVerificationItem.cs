using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Agent;

namespace Garneno.App.ViewModels;

/// <summary>
/// One model claim, rendered in the chat's verification strip. The strip lists every
/// claim, verified or not, with the reason for the verdict spelled out.
/// </summary>
public sealed partial class ClaimVerificationItem
{
    /// <summary>
    /// <paramref name="onJump"/> is invoked with this item when its <see cref="JumpCommand"/>
    /// executes. Omit it and the command stays disabled.
    /// </summary>
    public ClaimVerificationItem(VerifiedClaim claim, Action<ClaimVerificationItem>? onJump = null)
    {
        ArgumentNullException.ThrowIfNull(claim);
        Claim = claim;
        // The command reads CanJump, which is assigned on the next line; nothing can run the check
        // before the constructor finishes.
        JumpCommand = new RelayCommand(
            () => onJump?.Invoke(this),
            () => CanJump && onJump is not null);
        // A jump needs a parsed reference, a matched source and a handler; without any one of them
        // the badge stays inert.
        CanJump = claim.Reference is not null && claim.ResolvedSourceName is not null && onJump is not null;
    }

    public VerifiedClaim Claim { get; }

    /// <summary>
    /// The named source, falling back to the raw text for a citation that never resolved
    /// one (<c>UnresolvedNoSourceName</c>, <c>UnresolvedNoSourceMatch</c>).
    /// </summary>
    public string SourceName => Claim.ResolvedSourceName ?? Claim.Citation.SourceName ?? "(no source named)";

    /// <summary>
    /// For a range citation this is the first line of the span.
    /// </summary>
    public long LineNumber => Claim.Citation.LineNumber;

    public string RawCitation => Claim.Citation.RawText;

    /// <summary>
    /// True exactly when <see cref="Claim"/> carries a reference <see cref="JumpCommand"/>
    /// can navigate to — a source matched AND a jump handler supplied.
    /// </summary>
    public bool CanJump { get; }

    public IRelayCommand JumpCommand { get; }

    /// <summary>The mark the footnote uses: ✓ every check that ran passed, ✗ a quoted excerpt did not match, — a caveat was accepted without ever comparing, ? anything else.</summary>
    public string Glyph => Claim.Verdict switch
    {
        ClaimVerdict.Verified when Claim.Resolution.IsQuoteUnchecked() => "—",
        ClaimVerdict.Verified => "✓",
        ClaimVerdict.Mismatch => "✗",
        _ => "?",
    };

    /// <summary>True when a resolved claim's every check ran and passed (<see cref="ClaimResolution.QuoteMatched"/> or a bare <see cref="ClaimResolution.LineExists"/> / redacted-range) — the green verdict.</summary>
    public bool IsVerified => Claim.Verdict == ClaimVerdict.Verified && !Claim.Resolution.IsQuoteUnchecked();

    /// <summary>True when the line matched but a failed precondition left its quote / caveat / ties uncompared — an honest grey verdict, a caveat <see cref="IsVerified"/> deliberately withholds.</summary>
    public bool IsQuoteUnchecked => Claim.Resolution.IsQuoteUnchecked();

    public bool IsMismatch => Claim.Verdict == ClaimVerdict.Mismatch;

    /// <summary>True when the citation names a span of lines rather than one line.</summary>
    public bool IsRangeCitation => Claim.Citation.EndLineNumber is not null;

    public bool IsUnresolved => Claim.Verdict == ClaimVerdict.Unresolved;

    /// <summary>
    /// Explains in words why the claim got its verdict.
    /// </summary>
    public string VerdictText => Claim.Resolution switch
    {
        ClaimResolution.QuoteMatched => "quote matches this line",
        ClaimResolution.LineExists => "line exists — no quote to check",
        ClaimResolution.RangeLinesExist => "lines exist — range contents not checked",
        ClaimResolution.QuoteTextUnavailable => "line exists — quote NOT checked (line text unavailable in this session)",
        ClaimResolution.QuoteTooShort => "line exists — quote NOT checked (too short to prove anything)",
        ClaimResolution.QuoteUnattributed => IsRangeCitation
            ? "lines exist — excerpt NOT checked (a range cannot tie it to one line)"
            : "line exists — excerpt NOT checked (could not be tied to this one line)",
        ClaimResolution.QuoteRedacted => "line exists — quote NOT checked (it contains redacted text, which cannot be compared)",
        ClaimResolution.QuoteMismatched => "quoted text is NOT in this line",
        ClaimResolution.UnknownSource => "no such source is loaded",
        ClaimResolution.AmbiguousSource => "no source named, and more than one is loaded",
        ClaimResolution.LineOutOfRange => IsRangeCitation ? "this source has no such line span" : "no such line in this source",
        _ => "unverified",
    };

    /// <summary>True when there is actual text to show beside the quoted text.</summary>
    public bool HasActualText => !string.IsNullOrEmpty(Claim.ActualText);

    /// <summary>The model's quoted text, or empty when the citation carried none.</summary>
    public string QuotedText => Claim.Citation.QuotedText ?? string.Empty;

    /// <summary>True when there is real quoted text to show against <see cref="ActualText"/> — only a quote mismatch carries it.</summary>
    public bool HasQuotedText => QuotedText.Length > 0 && IsMismatch;

    /// <summary>The actual text at the cited line, when the claim carried it.</summary>
    public string ActualText => Claim.ActualText ?? string.Empty;

    /// <summary>The chip label — <c>source:line</c>, or <c>source:start–end</c> for a range.</summary>
    public string BadgeText
    {
        get
        {
            var end = Claim.Citation.EndLineNumber;
            // A null end line means a single-line citation; otherwise the en dash joins the span,
            // e.g. "app.log:12–18". Invariant culture keeps the numbers free of group separators.
            return end is null
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{SourceName}:{LineNumber}")
                : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{SourceName}:{LineNumber}–{end.Value}");
        }
    }

    /// <summary>
    /// Follows CanJump, so a missing handler also reports nothing to jump to.
    /// </summary>
    public string Tooltip => !CanJump
        ? "Nothing to jump to — this citation did not resolve against the loaded session"
        : "Jump to this line in the Log Explorer";
}
