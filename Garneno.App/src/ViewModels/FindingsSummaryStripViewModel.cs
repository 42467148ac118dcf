using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Analysis;

namespace Garneno.App.ViewModels;

/// <summary>Backs <c>FindingsSummaryStrip.axaml</c>: the narrative card + structured digest at the top of the
/// findings panel, driven by the <see cref="IFindingsSummaryCoordinator"/> across its states, with a disclosure
/// header that starts expanded. Holds no copies of <see cref="IFindingsSummaryCoordinator"/> state:
/// <see cref="State"/>, <see cref="NarrativeParagraphs"/>, <see cref="CoverageNote"/> and <see cref="Highlights"/>
/// all project from the coordinator's current summary (<see cref="IFindingsSummaryCoordinator.SummaryChanged"/>
/// re-reads).
/// </summary>
/// <remarks>
/// The expander collapses to a header row (narrative paragraphs + coverage note + highlights all hidden, the
/// deterministic digest line and any stale/failure chip staying visible). The user can always expand it back —
/// the chevron header button is enabled whenever the card itself is visible (any non-idle state).
///
/// Refresh is the user's deliberate re-roll over the current findings: it is offered only when AI is connected,
/// no analysis pass is in flight and the summary is stale or failed.
/// </remarks>
public sealed partial class FindingsSummaryStripViewModel : ObservableObject
{
    /// <summary>How long the chrome's one inline confirmation ("Copied") stays before quietly clearing.</summary>
    internal static readonly TimeSpan CopyFeedbackDuration = FindingsPanelViewModel.CopyAllFeedbackDuration;

    internal const string AiUnavailableCopy =
        "AI is off — deterministic digest only. Add a provider and key in Settings → AI for LILA's narrative.";

    internal const string GeneratingCopy = "LILA is summarizing this pass…";
    internal const string FailedChipCopy = "Generation failed";
    internal const string CopiedFeedbackCopy = "Copied";

    internal const string FailedRegenerationCaveat =
        "The last regeneration failed — this is the previous summary, which may not reflect the current findings.";

    internal const string RegeneratingCaveat =
        "A regeneration is in flight — this is the previous summary, which may not reflect the current findings.";

    private readonly IFindingsSummaryCoordinator _coordinator;
    private readonly IAiAvailabilityService _aiAvailability;
    private readonly Action<string>? _focusFinding;
    private readonly Func<string, bool>? _isFindingPresent;
    private readonly Func<bool>? _passInFlight;
    private readonly IClipboardService? _clipboard;
    private readonly TimeProvider _clock;

    /// <summary>Rejects a late "Copied" clear from an earlier copy (the panel's copy-all feedback pattern).</summary>
    private int _copyFeedbackToken;

    /// <summary>The summary instance behind the live "Copied" label — the label dies the moment that instance is
    /// superseded, so no stale affirmation lingers after a regeneration.</summary>
    private FindingsSummary? _copiedSummary;

    /// <summary>One-line copy shown in place of the narrative card when AI is off (chip only — no CTA in-app).</summary>
    public string AiUnavailableText { get; } =
        "AI is off — deterministic digest only. Add a provider and key in Settings → AI for LILA's narrative.";

    /// <summary>Inline progress affordance on the narrative paragraphs while generating. Deliberately quiet — no
    /// scrim, no full-view overlay: the pass stays readable.</summary>
    public string GeneratingText { get; } = "LILA is summarizing this pass…";

    /// <summary>One-line headline when the failed state has no prior narrative to retain (cold-start failure). When
    /// a prior narrative exists it stays visible with <see cref="FailedChipText"/> in the header and
    /// <see cref="FailedRegenerationCaveat"/> as its caveat.</summary>
    public string FailedChipText { get; } = "Generation failed";

    /// <summary><c>false</c> = the card sits collapsed to its header row (stale/failure chips stay visible; the
    /// deterministic digest line narrative-side and the rest of the findings list are unaffected). The expander
    /// is never forced — the user can always toggle back.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisclosureGlyph))]
    [NotifyPropertyChangedFor(nameof(DisclosureLabel))]
    [NotifyPropertyChangedFor(nameof(DisclosureAutomationName))]
    [NotifyPropertyChangedFor(nameof(DisclosureToolTip))]
    private bool _isNarrativeExpanded = true;

    /// <summary>The current summary's highlights, in coordinator order.</summary>
    public ObservableCollection<SummaryHighlightViewModel> Highlights { get; } = [];

    /// <summary>The inline " · Copied" confirmation after "Copy summary" — set on a successful clipboard write and
    /// cleared by a token-guarded delay, or instantly when the narrative it describes is superseded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCopyNarrativeFeedback))]
    private string _copyNarrativeFeedback = string.Empty;

    public FindingsSummaryStripViewModel(
        IFindingsSummaryCoordinator coordinator,
        IAiAvailabilityService aiAvailability,
        Action<string>? focusFinding = null,
        Func<string, bool>? isFindingPresent = null,
        Func<bool>? passInFlight = null,
        IClipboardService? clipboard = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(aiAvailability);

        _coordinator = coordinator;
        _aiAvailability = aiAvailability;
        _focusFinding = focusFinding;
        _isFindingPresent = isFindingPresent;
        _passInFlight = passInFlight;
        _clipboard = clipboard;
        // Defaults to the system clock. Tests pass their own TimeProvider to control the "Copied"
        // delay.
        _clock = clock ?? TimeProvider.System;
        // This view model subscribes to both events and never unsubscribes, so it lives as long as
        // the coordinator and availability service keep it reachable.
        _coordinator.SummaryChanged += OnSummaryChanged;
        _aiAvailability.AvailabilityChanged += OnAiAvailabilityChanged;
        // Highlights are filled once at construction. No change notification is needed because
        // nothing is bound yet.
        RebuildHighlights();
    }

    /// <summary>
    /// All state flags derive from the coordinator's live State on every read and are never cached
    /// here.
    /// </summary>
    public FindingsSummaryState State => _coordinator.State;

    public bool IsGenerating => State == FindingsSummaryState.Generating;

    public bool IsFresh => State == FindingsSummaryState.Fresh;

    public bool IsStale => State == FindingsSummaryState.Stale;

    public bool IsFailed => State == FindingsSummaryState.Failed;

    public bool IsAiUnavailable => State == FindingsSummaryState.AiUnavailable;

    /// <summary>The header's single transient status chip — visible only in <c>Stale</c> and <c>Failed</c>.</summary>
    public bool HasStatusChip => IsStale || IsFailed;

    /// <summary>The card itself — present in every state except the cold-start <c>None</c> (nothing to show yet).
    /// The disclosure chevron lives on the card, so the user keeps a way back from a collapsed state even in
    /// <c>Failed</c> or <c>Stale</c>.</summary>
    public bool IsNarrativeCardVisible => State != FindingsSummaryState.None;

    /// <summary>Whether a coordinator-computed summary is on hand. Distinct from <see cref="IsAiUnavailable"/>
    /// (no provider/key connected) — a failed first-ever generation also lacks a summary.</summary>
    public bool HasNarrative => _coordinator.Current is not null;

    /// <summary>The narrative-paragraphs + coverage note block shows only when a coordinator-generated summary is
    /// in hand and AI is connected, so the cold-start snippet and AI-off chip own the card body otherwise.</summary>
    public bool ShowNarrativeBody => HasNarrative && !IsAiUnavailable;

    /// <summary>The narrative paragraphs dim slightly while <see cref="FindingsSummaryState.Generating"/>
    /// (0.45 opacity), returning to 1.0 the instant the state resolves. Deliberately no overlay scrim: the prior
    /// narrative stays readable during a regeneration.</summary>
    public double NarrativeOpacity => IsGenerating ? 0.45 : 1.0;

    /// <summary>Whether the structured digest is available to render the <c>DigestText</c> line from — tracks
    /// <see cref="IFindingsSummaryCoordinator.CurrentDigest"/>, independent from the AI gate
    /// <see cref="IsAiUnavailable"/>.</summary>
    public bool HasDigest => _coordinator.CurrentDigest is not null;

    /// <summary>The deterministic summary line: findings total · per-severity counts · files-with-findings of
    /// total files · cross-source findings. Projects from <see cref="IFindingsSummaryCoordinator.CurrentDigest"/>,
    /// not the narrative — so it stays visible in the cold-start snippet, a failed first-ever generation, and the
    /// AI-off state alike.</summary>
    public string DigestText
    {
        get
        {
            var digest = _coordinator.CurrentDigest;
            if (digest is null)
            {
                return string.Empty;
            }

            // The capacity covers the total, one entry per severity, and the files and
            // cross-source parts. For example, 12 findings with 2 critical over 3 of 5 files gives
            // "12 findings · 2 critical · 3 of 5 files · 1 cross-source".
            var parts = new List<string>(1 + digest.SeverityCounts.Count + 2)
            {
                Count(digest.TotalFindings, "finding", "findings"),
            };
            foreach (var severityCount in digest.SeverityCounts)
            {
                parts.Add($"{severityCount.Count} {SeverityLabel(severityCount.Severity)}");
            }

            // Only the total-files count picks the plural, so "1 of 1 file" and "0 of 2 files".
            parts.Add($"{digest.FilesWithFindings} of {digest.TotalFiles} {(digest.TotalFiles == 1 ? "file" : "files")}");
            parts.Add($"{digest.CrossSourceFindings} cross-source");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Whether the most recent digest has at least one coverage blocker — gates the header's muted
    /// <see cref="BlockersText"/> annotation so it appears only when there's something to annotate.</summary>
    public bool HasBlockers => _coordinator.CurrentDigest?.Blockers is { Count: > 0 };

    /// <summary>The compact header annotation counting the coverage blockers — sits to the right of
    /// <see cref="DigestText"/> in the same metrics row. Just a count, no per-blocker details. Empty when
    /// <see cref="HasBlockers"/> is false.</summary>
    public string BlockersText
    {
        get
        {
            var digest = _coordinator.CurrentDigest;
            // The leading " · " lets the view place this directly after DigestText on the same
            // row, and the handoff line simply concatenates the two.
            return digest?.Blockers is { Count: > 0 }
                ? $" · {Count(digest.Blockers.Count, "blocker", "blockers")}"
                : string.Empty;
        }
    }

    /// <summary>One line per blocker (display name + reason, marked when partial) for the annotation's tooltip.
    /// Null when <see cref="HasBlockers"/> is false so the tooltip reads nothing.</summary>
    public string? BlockersToolTip
    {
        get
        {
            var digest = _coordinator.CurrentDigest;
            if (digest?.Blockers is not { Count: > 0 })
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (var blocker in digest.Blockers)
            {
                // Lines are joined with '\n' and no trailing newline, so a single blocker yields
                // one bare line.
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(blocker.DisplayName).Append(" — ").Append(blocker.Reason);
                if (blocker.Partial)
                {
                    sb.Append(" (partial)");
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>The model's narrative paragraphs. Empty before any summary exists (and on failure with no prior
    /// narrative to retain).</summary>
    public IReadOnlyList<string> NarrativeParagraphs => _coordinator.Current?.NarrativeParagraphs ?? [];

    /// <summary>The narrative paragraphs joined into one text, separated by blank lines — the card's lone,
    /// selectable <c>TextBox</c> binds this so a mouse drag can span paragraph boundaries.</summary>
    public string NarrativeText => string.Join("\n\n", NarrativeParagraphs);

    /// <summary>Whether the current summary has at least one narrative paragraph.</summary>
    public bool HasNarrativeText => NarrativeParagraphs.Count > 0;

    /// <summary>The low-coverage caveat paragraph (<i>"Only 12% of files have unresolved findings…"</i>) or
    /// <c>null</c> when the current summary carries none, so a healthy session doesn't get a "narrow read" caveat
    /// sentence.</summary>
    public string? CoverageNote => _coordinator.Current?.CoverageNote;

    /// <summary>Gates rendering of the caveat paragraph so a healthy completed sweep doesn't render a placeholder
    /// paragraph.</summary>
    public bool HasCoverageNote => CoverageNote is not null;

    /// <summary>The generated-at timestamp readers scan to judge freshness. UTC minute-grain
    /// (<c>yyyy-MM-dd HH:mm</c>).</summary>
    public string GeneratedAtDisplay =>
        _coordinator.Current is { } summary
            ? string.Create(CultureInfo.InvariantCulture, $"generated {summary.GeneratedAtUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC")
            : string.Empty;

    /// <summary>The trigger-source-aware stale chip copy: a running sweep, new findings since the last summary
    /// (with the number added when the digest count has grown), AI becoming available, or a session change.
    /// Any other reason is forwarded as-is.</summary>
    public string StaleChipText
    {
        get
        {
            var reason = _coordinator.StaleReason;
            if (reason is null)
            {
                return string.Empty;
            }

            // These reason strings are matched by exact ordinal text, so a coordinator reason that
            // differs in case or wording falls through to the raw-reason return below.
            if (string.Equals(reason, "sweep in progress", StringComparison.Ordinal))
            {
                return "Narrative reflects the earlier pass — sweep running";
            }

            if (string.Equals(reason, "new findings since last summary", StringComparison.Ordinal))
            {
                // The per-reason count-delta numeral is computed here: the projection formats its reason.
                var digest = _coordinator.CurrentDigest;
                var current = _coordinator.Current;
                // The growth is the digest's current total minus the count recorded when the
                // summary was made. For example, 40 now and 35 at generation gives "5 findings
                // added since last summary". A zero or negative delta, or a missing digest or
                // summary, falls back to the generic sentence.
                var delta = digest is not null && current is not null
                    ? digest.TotalFindings - current.FindingsCountAtGeneration
                    : 0;
                return delta > 0
                    ? $"{Count(delta, "finding", "findings")} added since last summary"
                    : "New findings since last summary";
            }

            if (string.Equals(reason, "AI became available", StringComparison.Ordinal))
            {
                return "AI became available — refresh to regenerate";
            }

            if (string.Equals(reason, "session changed since this summary", StringComparison.Ordinal))
            {
                return "Session changed since this summary";
            }

            // An unrecognised reason is shown verbatim.
            return reason;
        }
    }

    /// <summary>The failed-state inline reason — surfaces the coordinator's recorded failure reason, with a
    /// generic line when none has been recorded.</summary>
    public string FailureText
    {
        get
        {
            var reason = _coordinator.FailureReason;
            return reason is not null
                ? $"Summary generation failed: {reason} It won't retry on its own — use Refresh to try again."
                : "Summary generation failed. It won't retry on its own — use Refresh to try again.";
        }
    }

    /// <summary>The header disclosure chevron's glyph — the expander's conventional pair (▸ collapsed, ▾ expanded)
    /// flips on <see cref="IsNarrativeExpanded"/>.</summary>
    public string DisclosureGlyph => IsNarrativeExpanded ? "▾" : "▸";

    /// <summary>The chevron's visible caption — disclosure affordances are work surfaces with a labelled toggle, so
    /// the glyph alone never carries the assigned action.</summary>
    public string DisclosureLabel => IsNarrativeExpanded ? "Collapse" : "Expand";

    /// <summary>The chevron's accessibility name.</summary>
    public string DisclosureAutomationName =>
        IsNarrativeExpanded ? "Collapse LILA's read" : "Expand LILA's read";

    /// <summary>The chevron's tool tip — restates the control explicitly, as the summary-chrome disclosures do.</summary>
    public string DisclosureToolTip => IsNarrativeExpanded
        ? "Collapse LILA's read to this header. The findings below move up."
        : "Expand LILA's read.";

    /// <summary>Enables the card's <c>Refresh</c> command — the user's deliberate, on-demand re-roll over the
    /// already-in-hand findings: only over a stale or failed summary, with AI connected and no analysis pass in
    /// flight.</summary>
    public bool CanRefreshSummary =>
        State is FindingsSummaryState.Stale
            or FindingsSummaryState.Failed
        && _aiAvailability.IsAvailable
        && _passInFlight?.Invoke() != true;

    /// <summary>The chip's dynamic tool tip — risk-disclosing where Refresh regenerates the narrative (<i>"uses AI
    /// tokens"</i>), instructive where it is not: add an AI connection in Settings, or wait for the pass to finish.</summary>
    public string RefreshToolTip
    {
        get
        {
            // Checked in priority order, so only the first reason that applies is shown:
            // generating, then AI off, then a pass running, then idle, then fresh. Whatever
            // remains (stale or failed) gets the regenerate text.
            if (IsGenerating)
            {
                return "A summary generation is already in flight.";
            }

            if (!_aiAvailability.IsAvailable)
            {
                return "AI is off — add a provider and key in Settings → AI to enable refresh.";
            }

            if (_passInFlight?.Invoke() == true)
            {
                return "An analysis pass is running — Refresh unlocks when it completes.";
            }

            if (State is FindingsSummaryState.None)
            {
                return "No summary to refresh yet — one generates when an analysis pass completes.";
            }

            if (IsFresh)
            {
                return "The summary already reflects the current findings.";
            }

            return "Regenerate LILA's summary over the current findings (uses AI tokens)";
        }
    }

    /// <summary>
    /// Manual refresh — the user clicking <i>Refresh</i> on the card: asks the coordinator for a new generation
    /// with the manual-refresh trigger.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshSummary))]
    private Task RefreshSummaryAsync(CancellationToken ct) =>
        _coordinator.RequestGenerationAsync(FindingsSummaryTrigger.ManualRefresh, "manual-refresh", ct);

    /// <summary>Re-evaluates <see cref="CanRefreshSummary"/> off the panel's pass-tracking seam — the
    /// <c>passInFlight</c> delegate is polled at command-execution time and doesn't raise on its own, so the host
    /// pokes the command from whichever places transition pass state.</summary>
    public void NotifyRefreshGateChanged()
    {
        // The pass-in-flight delegate never raises on its own, so this is the only way the Refresh
        // gate and its tooltip learn of a pass starting or ending.
        RefreshSummaryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(RefreshToolTip));
    }

    /// <summary>Raised when the user asks to continue with LILA: carries the current summary, the digest line when
    /// in hand, and the narrative caveat. Hosted as an event so this VM stays free of any AI composition — the
    /// host wires the actual AI handoff.</summary>
    public event EventHandler<FindingsSummaryHandoffRequestedEventArgs>? HandoffRequested;

    /// <summary>The narrative card's caveat or <c>null</c> for none: the stale chip text while stale, and while
    /// failed or regenerating with a prior narrative on hand, a note that the shown summary may not reflect the
    /// current findings.</summary>
    public string? NarrativeCaveat => State switch
    {
        FindingsSummaryState.Stale when StaleChipText.Length > 0 => StaleChipText,
        FindingsSummaryState.Failed when HasNarrative => FailedRegenerationCaveat,
        FindingsSummaryState.Generating when HasNarrative => RegeneratingCaveat,
        _ => null,
    };

    public bool HasCopyNarrativeFeedback => CopyNarrativeFeedback.Length > 0;

    /// <summary>Copy and export are offered only over a real narrative — the same gate as <see cref="CanAskLilaAboutSummary"/>
    /// (no narrative, or a narrative LILA never wrote): the export carries <i>LILA's</i> read, so there is
    /// nothing honest to put in it while AI is off or before the first summary exists.</summary>
    private bool CanExportNarrative => ShowNarrativeBody;

    /// <summary>Tracks <see cref="IClipboardService"/> availability — the chrome's copy gesture greys out, not
    /// disappears, when no clipboard is wired (headless tests, platforms without one).</summary>
    public bool CanCopyNarrative => CanExportNarrative && _clipboard is not null;

    /// <summary>The chrome's copy-tooltip names exactly what it copies — LILA's read, with the coverage note and
    /// highlights riding along.</summary>
    public string CopyNarrativeToolTip
    {
        get
        {
            if (_clipboard is null)
            {
                return "The clipboard is unavailable.";
            }

            if (IsAiUnavailable)
            {
                return "AI is off, so LILA's read is hidden — turn AI back on in Settings → AI to copy it.";
            }

            if (!HasNarrative)
            {
                return "Nothing to copy yet — LILA's read appears when an analysis pass completes.";
            }

            return "Copy LILA's read — the narrative, coverage note and highlights — to the clipboard as Markdown";
        }
    }

    /// <summary>
    /// Copies the card's readable content to the clipboard as Markdown (<see cref="BuildNarrativeMarkdown"/>) and
    /// shows a short "Copied" confirmation. Silent no-op when nothing has been generated yet (the command is
    /// disabled then) or the clipboard write fails.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyNarrative))]
    private async Task CopyNarrativeAsync(CancellationToken ct)
    {
        // The command's CanExecute may be stale by the time this runs, so the gate is checked
        // again here. Current is captured once so the label is tied to the exact summary that was
        // copied.
        if (_clipboard is null || !CanExportNarrative || _coordinator.Current is not { } summary)
        {
            return;
        }

        var text = BuildNarrativeMarkdown();
        // A failed clipboard write shows no feedback and leaves any earlier label and token
        // untouched.
        if (!await _clipboard.SetTextAsync(text, ct).ConfigureAwait(true))
        {
            return;
        }

        // Each copy takes a new token, and only the copy still holding the latest token clears the
        // label after the delay. For example, copies at 0 s and 1 s give tokens 1 and 2, so the
        // first delay's clear is skipped and the label lasts the full duration after the second
        // copy.
        var token = ++_copyFeedbackToken;
        // Records which summary instance the label describes, so RefreshFromCoordinator can drop
        // the label once that instance is superseded.
        _copiedSummary = summary;
        CopyNarrativeFeedback = CopiedFeedbackCopy;
        // The delay runs on the injected TimeProvider so tests can advance time. Cancelling the
        // command token ends it with an exception before the clear runs.
        await Task.Delay(CopyFeedbackDuration, _clock, ct).ConfigureAwait(true);
        if (token == _copyFeedbackToken)
        {
            CopyNarrativeFeedback = string.Empty;
        }
    }

    /// <summary>The full copy/export data as a single Markdown block — deliberately structured and readable, not
    /// minified: the <c>## LILA's read</c> heading, one <c>_Written by LILA…_</c> provenance line carrying the
    /// generation time, then its caveat, top-level bullets (shown as-is) and indented runnable step/sub-bullet
    /// lines, then the coverage note and a <c>**Highlights**</c> bullet list.</summary>
    internal string BuildNarrativeMarkdown()
    {
        // With no summary there is no heading either, so the export is empty.
        if (_coordinator.Current is not { } summary)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.Append("## 🐕 LILA's read\n\n");
        sb.Append(CultureInfo.InvariantCulture, $"_Written by LILA, the Garneno AI assistant, from the findings in this session — {GeneratedAtDisplay}._\n");
        if (NarrativeCaveat is { } caveat)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n> **Note:** {caveat}\n");
        }

        // Runnable lines get a three-space "- " indent so they nest under the preceding top-level
        // line. All lines are separated by blank lines, and the first line has no leading
        // separator.
        var cleanNarrativeLines = FindingsSummaryReadingProjection.BuildCleanNarrativeLines(summary.NarrativeParagraphs);
        for (var i = 0; i < cleanNarrativeLines.Count; i++)
        {
            var line = cleanNarrativeLines[i];
            sb.Append(CultureInfo.InvariantCulture, $"{(i == 0 ? string.Empty : "\n\n")}{(line.Kind == FindingsSummaryNarrativeDisplayLineKind.Runnable ? "   - " : string.Empty)}{line.Text}");
        }

        // A coverage note that is null or only whitespace is omitted rather than emitted as empty
        // italics.
        var coverageNote = (summary.CoverageNote ?? string.Empty).Trim();
        if (coverageNote.Length > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n_{coverageNote}_\n");
        }

        // The export uses the rebuilt Highlights view models rather than summary.Highlights, so it
        // uses their display forms (ScopeDisplay, WhyDisplay).
        if (Highlights.Count > 0)
        {
            sb.Append("\n**Highlights**\n\n");
            foreach (var highlight in Highlights)
            {
                var scopePrefix = highlight.HasCategory
                    ? string.Create(CultureInfo.InvariantCulture, $"[{highlight.Category} · {highlight.ScopeDisplay}]")
                    : string.Create(CultureInfo.InvariantCulture, $"[{highlight.ScopeDisplay}]");
                sb.Append(CultureInfo.InvariantCulture, $"- {scopePrefix} {highlight.What}{highlight.WhyDisplay}\n");
            }
        }

        // Trailing newlines from the last section are trimmed, so the block ends on its final text
        // character.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>Whether "Ask a follow-up about this summary" is offered — only over a real narrative, never when
    /// AI is off.</summary>
    public bool CanAskLilaAboutSummary => CanExportNarrative;

    /// <summary>The chrome's handoff-tooltip names LILA by name and says exactly what rides along — her narrative +
    /// coverage note + highlights.</summary>
    public string AskLilaToolTip
    {
        get
        {
            if (IsAiUnavailable)
            {
                return "AI is off — add a provider and key in Settings → AI to talk this through with LILA.";
            }

            if (!HasNarrative)
            {
                return "Nothing to hand over yet — LILA's read appears when an analysis pass completes.";
            }

            return "Continue in LILA chat — her read (narrative, coverage note, highlights) rides along as context";
        }
    }

    /// <summary>Hands the current summary, the structured digest line (<see cref="DigestText"/> plus
    /// <see cref="BlockersText"/>) when it is in hand, and the narrative caveat to the host for the AI-tab
    /// handoff. Enabled only with a concrete summary in hand AND AI connected. Raised as a host event so this
    /// ViewModel knows nothing about the chat panel or any provider type.</summary>
    [RelayCommand(CanExecute = nameof(CanAskLilaAboutSummary))]
    private void AskLilaAboutSummary()
    {
        // This re-checks the same gate as CanExecute and captures Current once, so the event args
        // and the caveat refer to one summary.
        if (!CanExportNarrative || _coordinator.Current is not { } summary)
        {
            return;
        }

        // The structured digest block carries only when a sweep has already produced one, so a handoff over a
        // not-yet-swept session still works, just with less structured context to ride along.
        var digestLine = HasDigest ? DigestText + BlockersText : null;
        // A handoff with no subscriber does nothing.
        HandoffRequested?.Invoke(
            this,
            new FindingsSummaryHandoffRequestedEventArgs(summary, digestLine, NarrativeCaveat));
    }

    private void OnSummaryChanged(object? sender, EventArgs e) => RefreshFromCoordinator();

    private void OnAiAvailabilityChanged(object? sender, EventArgs e)
    {
        // Availability may flip off the UI thread — marshal so the RelayCommand CanExecute re-evaluation and the
        // property-changed raises both happen on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshFromCoordinator);
    }

    /// <summary>
    /// The single projection refresh for this view model. Highlights are rebuilt before any
    /// notification, so bindings that react to the change events already see the new collection.
    /// Every derived property is re-raised because none of them stores state of its own.
    /// </summary>
    private void RefreshFromCoordinator()
    {
        RebuildHighlights();
        // The "Copied" label is cleared only when the summary it confirmed has been replaced by a
        // different instance; a re-raise that keeps the same summary instance leaves it alone.
        // Bumping the token first makes the pending delayed clear in CopyNarrativeAsync a no-op,
        // so it cannot blank a later copy's label.
        if (HasCopyNarrativeFeedback && !ReferenceEquals(_coordinator.Current, _copiedSummary))
        {
            _copyFeedbackToken++;
            CopyNarrativeFeedback = string.Empty;
        }

        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsGenerating));
        OnPropertyChanged(nameof(IsFresh));
        OnPropertyChanged(nameof(IsStale));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(HasStatusChip));
        OnPropertyChanged(nameof(IsAiUnavailable));
        OnPropertyChanged(nameof(IsNarrativeCardVisible));
        OnPropertyChanged(nameof(HasNarrative));
        OnPropertyChanged(nameof(ShowNarrativeBody));
        OnPropertyChanged(nameof(NarrativeOpacity));
        OnPropertyChanged(nameof(HasDigest));
        OnPropertyChanged(nameof(DigestText));
        OnPropertyChanged(nameof(HasBlockers));
        OnPropertyChanged(nameof(BlockersText));
        OnPropertyChanged(nameof(BlockersToolTip));
        OnPropertyChanged(nameof(NarrativeParagraphs));
        OnPropertyChanged(nameof(NarrativeText));
        OnPropertyChanged(nameof(HasNarrativeText));
        OnPropertyChanged(nameof(NarrativeCaveat));
        OnPropertyChanged(nameof(CanCopyNarrative));
        OnPropertyChanged(nameof(CopyNarrativeToolTip));
        OnPropertyChanged(nameof(CanAskLilaAboutSummary));
        OnPropertyChanged(nameof(AskLilaToolTip));
        OnPropertyChanged(nameof(CoverageNote));
        OnPropertyChanged(nameof(HasCoverageNote));
        OnPropertyChanged(nameof(GeneratedAtDisplay));
        OnPropertyChanged(nameof(StaleChipText));
        OnPropertyChanged(nameof(FailureText));
        OnPropertyChanged(nameof(RefreshToolTip));
        // The three commands poll their CanExecute gates, so they must be re-queried after every
        // coordinator or availability change.
        RefreshSummaryCommand.NotifyCanExecuteChanged();
        CopyNarrativeCommand.NotifyCanExecuteChanged();
        AskLilaAboutSummaryCommand.NotifyCanExecuteChanged();
    }

    private void RebuildHighlights()
    {
        // The collection is cleared and refilled rather than diffed, so item view models never
        // survive a summary change. With no summary it stays empty.
        Highlights.Clear();
        if (_coordinator.Current is not { } summary)
        {
            return;
        }

        foreach (var highlight in summary.Highlights)
        {
            // Each highlight receives the host's presence check and focus callback, either of
            // which may be null.
            Highlights.Add(new SummaryHighlightViewModel(highlight, _isFindingPresent, _focusFinding));
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so the digits never pick up locale grouping. A count of
    /// exactly 1 is singular, while 0 and everything else are plural.
    /// </summary>
    private static string Count(int count, string singular, string plural) =>
        string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? singular : plural)}");

    /// <summary>
    /// Any severity not listed falls back to its enum name.
    /// </summary>
    private static string SeverityLabel(Garneno.Core.Models.FindingSeverity severity) => severity switch
    {
        Garneno.Core.Models.FindingSeverity.Critical => "critical",
        Garneno.Core.Models.FindingSeverity.Error => "error",
        Garneno.Core.Models.FindingSeverity.Warning => "warning",
        Garneno.Core.Models.FindingSeverity.Informational => "info",
        _ => severity.ToString(),
    };
}
