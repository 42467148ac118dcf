using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent;
using Garneno.App.Services;
using Garneno.Core.Agent;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Llm;

namespace Garneno.App.ViewModels;

/// <summary>
/// One row in the chat transcript - or, for <see cref="ChatItemKind.ToolSection"/>, one
/// foldable disclosure that groups the tool calls that ran since LILA's last message.
///
/// <para>
/// Each bubble keeps its own timestamp and "copy message" command, so no single
/// shared control can serve both sides of the conversation.
/// </para>
/// </summary>
public sealed partial class ChatMessageItem : ObservableObject
{
    /// <summary>
    /// Reasoning text is exposed through VisibleReasoningContent, so that view has to be
    /// re-notified whenever Content changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisibleReasoningContent))]
    private string _content;

    [ObservableProperty]
    private bool _isSearchHit;

    [ObservableProperty]
    private bool _isCurrentSearchHit;

    public ChatItemKind Kind { get; }

    /// <summary>When the bubble appeared, rendered in the user's local time.</summary>
    public DateTimeOffset Timestamp { get; private init; }

    /// <summary>
    /// Short local clock time shown beneath the bubble - "9:41 PM". This is a *chat
    /// transcript* detail, not a findings time, so it is deliberately not in
    /// <c>TimeText</c> and gets no project time mode applied: it only tells the
    /// analyst when the conversation happened.
    /// </summary>
    public string LocalTime => Timestamp.ToLocalTime()
        .ToString("h:mm tt", CultureInfo.CurrentCulture);

    /// <summary>
    /// Full date, 24-hour time and UTC offset, which settles what the 12-hour clock text alone
    /// leaves open.
    /// </summary>
    public string LocalDateTimeTooltip => Timestamp.ToLocalTime()
        .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.CurrentCulture);

    /// <summary>
    /// Bumped whenever <see cref="Content"/> changes, so the search scan can tell a
    /// bubble apart from itself across passes without comparing the text. A plain
    /// property, not an [ObservableProperty]: the generated <c>Content</c> setter's
    /// change hook bumps it, so the count comes for free rather than paying for an
    /// extra generated notifier.
    /// </summary>
    public int ContentVersion { get; private set; }

    /// <summary>
    /// How many times this bubble's text has actually been scanned. Exists so a test
    /// can prove the search's steady state is O(changed bubbles) rather than taking a
    /// *reading* about it.
    /// </summary>
    internal int SearchScanCount { get; private set; }

    private string _searchScanQuery = "";
    /// <summary>
    /// Starts at -1, which ContentVersion never equals because it starts at 0 and only increments.
    /// The first MatchesSearch call therefore always scans.
    /// </summary>
    private int _searchScanVersion = -1;
    private bool _searchScanHit;

    /// <summary>
    /// Whether this bubble contains <paramref name="query"/>, re-scanning the text
    /// only when the *question* or the *text* changed - never just because a pass
    /// ran. A large transcript makes every keystroke pass real, so a scan here would
    /// still walk the whole conversation on every keystroke.
    /// </summary>
    internal bool MatchesSearch(string query)
    {
        // A cached answer is reused only when both the text version and the query are unchanged.
        // The query is compared ordinally even though matching ignores case, so "Error" after
        // "error" still rescans, with the same result.
        if (_searchScanVersion == ContentVersion
            && string.Equals(_searchScanQuery, query, StringComparison.Ordinal))
        {
            return _searchScanHit;
        }

        // Counts only real scans, never cache hits, so a test can tell cached passes from rescans.
        SearchScanCount++;
        // Kinds that are not copyable never match, whatever their Content holds. An empty query
        // counts as a hit for every copyable bubble, because Contains("") is true.
        _searchScanHit = IsCopyable && Content.Contains(query, StringComparison.OrdinalIgnoreCase);
        _searchScanQuery = query;
        // Records the version the result belongs to. Any later change to Content bumps
        // ContentVersion and forces a rescan on the next call.
        _searchScanVersion = ContentVersion;

        return _searchScanHit;
    }

    /// <summary>
    /// True when this item is a model-context handoff from another page rather than a
    /// real chat turn. A notice is LILA-styled (the model's side of things) but it is
    /// not a response TO an ask: it must not drive the speech bubble glow or clear the
    /// silence notice cadence, or the indicator lights up with nothing to say.
    /// </summary>
    public bool IsNotice { get; private init; }

    /// <summary>
    /// All kind flags come from the Kind fixed at construction and never change, so they raise no
    /// notifications.
    /// </summary>
    public bool IsUser => Kind == ChatItemKind.User;
    public bool IsLila => Kind == ChatItemKind.Lila;
    public bool IsToolSection => Kind == ChatItemKind.ToolSection;
    public bool IsTyping => Kind == ChatItemKind.Typing;
    public bool IsChart => Kind == ChatItemKind.Chart;
    public bool IsReasoning => Kind == ChatItemKind.Reasoning;
    public bool IsArtifact => Kind == ChatItemKind.Artifact;
    public bool IsErrorCard => Kind == ChatItemKind.ErrorCard;
    public bool IsHandoffContext => Kind == ChatItemKind.HandoffContext;
    public bool IsVerification => Kind == ChatItemKind.Verification;

    /// <summary>
    /// Whether this bubble carries copyable transcript text.
    ///
    /// <para>
    /// A tool-section folds tool *calls* — structured evidence with its own expand
    /// surface — not a message, so it has no text worth copying.
    /// </para>
    /// <para>
    /// A chart bubble's <see cref="Content"/> is only its title: the data itself refreshes
    /// with the findings and copying the title would hand somebody a label with nothing
    /// under it, which is worse than no copy button at all.
    /// </para>
    /// </summary>
    public bool IsCopyable => Kind is
        ChatItemKind.User or
        ChatItemKind.Lila or
        ChatItemKind.Reasoning or
        ChatItemKind.ErrorCard or
        ChatItemKind.HandoffContext;

    /// <summary>Injected by <see cref="ChatPanelViewModel"/>; kept off the constructors so the
    /// many call sites that build bubbles stay untouched.</summary>
    internal IClipboardService? ClipboardService { get; set; }

    /// <summary>
    /// Copies what is on screen on THIS bubble - deliberately not a shared clipboard,
    /// because it is the right answer at every moment. A reply that is still streaming
    /// copies everything LILA has said so far, including a mid-flight tool calls line;
    /// there is no "done" state to wait for, which suits an analyst who wants to copy a
    /// command *while LILA is still producing it*.
    /// </summary>
    public IAsyncRelayCommand CopyCommand { get; }

    /// <summary>
    /// The chart this bubble owns, or <see langword="null"/> for any other kind of
    /// bubble. Held for the life of the bubble so a chart re-issued during streaming
    /// redraws it (<see cref="InlineChartViewModel.Spec"/>) instead of conjuring a new
    /// row in the middle of the conversation.
    /// </summary>
    public InlineChartViewModel? InlineChart { get; private set; }

    private async Task CopyToClipboardAsync()
    {
        // Execute can be invoked without consulting CanExecute, so the kind is checked again. With
        // no clipboard injected, copying silently does nothing.
        if (!IsCopyable || ClipboardService is not { } clipboard)
        {
            return;
        }

        // Copies Content as it stands at this moment, partial if still streaming. The copy cannot
        // be cancelled.
        await clipboard.SetTextAsync(Content, CancellationToken.None).ConfigureAwait(true);
    }

    public void AppendContent(string chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return;
        }

        // Goes through the generated setter, so each chunk raises change notifications and bumps
        // ContentVersion. Each append also builds a new string of the whole reply so far.
        Content += chunk;
    }

    /// <summary>
    /// Appends one coherent reasoning segment. A new segment after tool work is separated
    /// by a blank paragraph; one model's running commentary therefore remains a single
    /// disclosure while preserving the boundary between planning episodes.
    /// </summary>
    public void AppendReasoning(string segment)
    {
        if (string.IsNullOrEmpty(segment))
        {
            return;
        }

        // A separator goes only between segments. For example, "" plus "plan" gives "plan", then
        // "plan" plus "next" gives "plan\n\nnext".
        Content = Content.Length == 0 ? segment : $"{Content}\n\n{segment}";
    }

    public static ChatMessageItem User(string content) => new(ChatItemKind.User, content);

    /// <summary>
    /// A user turn that carries attached files. The attachments are added after
    /// construction so every other call site keeps its one-argument shape.
    /// </summary>
    public static ChatMessageItem User(string content, IReadOnlyList<ChatAttachment> attachments)
    {
        // Attachments are added after construction, so each Add raises a collection change on a
        // bubble that is not yet shown.
        ArgumentNullException.ThrowIfNull(attachments);

        var item = new ChatMessageItem(ChatItemKind.User, content);
        foreach (var attachment in attachments)
        {
            item.Attachments.Add(attachment);
        }

        return item;
    }

    /// <summary>A saved turn brought back with its own time: the user's or LILA's.</summary>
    public static ChatMessageItem Restored(bool isUser, string content, DateTimeOffset timestamp) =>
        new(isUser ? ChatItemKind.User : ChatItemKind.Lila, content) { Timestamp = timestamp };

    /// <summary>
    /// Notices share the Lila kind and differ only in this flag, so checks on Kind alone cannot
    /// tell a notice from a reply.
    /// </summary>
    public static ChatMessageItem Lila(string content, bool isNotice = false) =>
        new(ChatItemKind.Lila, content) { IsNotice = isNotice };

    /// <summary>
    /// Reasoning starts collapsed, so VisibleReasoningContent stays empty until the analyst expands
    /// it.
    /// </summary>
    public static ChatMessageItem Reasoning(string content) =>
        new(ChatItemKind.Reasoning, content) { IsExpanded = false };

    public static ChatMessageItem FromToolSection(IReadOnlyList<ToolCallEntry> calls)
    {
        // A null list throws, but an empty list still builds a tool section with no calls.
        ArgumentNullException.ThrowIfNull(calls);

        var item = new ChatMessageItem(ChatItemKind.ToolSection, string.Empty);
        foreach (var call in calls)
        {
            item.ToolCalls.Add(new ToolCallItem(call));
        }

        return item;
    }

    /// <summary>
    /// The disclosure that surfaces a model-context handoff. Its <see cref="Content"/> is
    /// the SAME model-context block the page feeds the model (<paramref name="handoff"/>'s
    /// <see cref="InvestigationHandoff.ComposeModelContext"/>), so a fresh thread's first
    /// ask already "knows", and the analyst can read exactly what it knows before
    /// asking. It stays collapsed — the dispatch is acknowledged, not shouted — and
    /// expands to reveal the origin, what has been checked, and any caveats.
    /// </summary>
    public static ChatMessageItem HandoffContext(
        InvestigationHandoff handoff,
        Action<ChatMessageItem>? onJumpToOrigin = null)
    {
        ArgumentNullException.ThrowIfNull(handoff);

        // The model-context block becomes Content, so copying and searching act on exactly the
        // text the model received.
        var item = new ChatMessageItem(ChatItemKind.HandoffContext, handoff.ComposeModelContext())
        {
            IsExpanded = false,
            HandoffHeadline = handoff.ComposeCardSummary(),
            HandoffOriginId = handoff.OriginId,
            HandoffOriginKind = handoff.OriginKind,
        };

        if (onJumpToOrigin is not null)
        {
            // The closure captures the item itself, so the callback always receives the bubble
            // that owns the command.
            item.JumpToOriginCommand = new RelayCommand(() => onJumpToOrigin(item));
        }

        return item;
    }

    /// <summary>
    /// An assistant-verification disclosure. Factual citations outrank risk status:
    /// risks and synthesis may still contain uncited claims, which stay visibly
    /// unverified instead of borrowing verification green from another block.
    /// </summary>
    public static ChatMessageItem Verification(
        AnswerVerification verification,
        Action<ClaimVerificationItem>? onJump = null)
    {
        ArgumentNullException.ThrowIfNull(verification);

        var item = new ChatMessageItem(ChatItemKind.Verification, string.Empty)
        {
            IsExpanded = verification.HasProblems,
        };

        foreach (var claim in verification.Claims)
        {
            item.VerificationClaims.Add(new ClaimVerificationItem(claim, onJump));
        }

        foreach (var assertion in verification.UnverifiedAssertions)
        {
            item.UnverifiedAssertions.Add(assertion.Text);
        }

        item.VerificationSummary = ComposeVerificationSummary(verification);
        item.VerificationTruncationNotice = ComposeTruncationNotice(verification);
        return item;
    }

    private static string ComposeVerificationSummary(AnswerVerification verification)
    {
        var parts = new List<string>();
        if (verification.VerifiedCount > 0)
        {
            parts.Add($"✓ {verification.VerifiedCount.ToString(CultureInfo.InvariantCulture)} citation(s) verified");
        }

        if (verification.UncheckedQuoteCount > 0)
        {
            parts.Add($"— {verification.UncheckedQuoteCount.ToString(CultureInfo.InvariantCulture)} quote(s) not checked");
        }

        if (verification.MismatchCount > 0)
        {
            parts.Add($"✗ {verification.MismatchCount.ToString(CultureInfo.InvariantCulture)} quote mismatch");
        }

        if (verification.UnresolvedCount > 0)
        {
            parts.Add($"? {verification.UnresolvedCount.ToString(CultureInfo.InvariantCulture)} unresolved");
        }

        if (verification.UnverifiedAssertions.Count > 0)
        {
            parts.Add($"! {verification.UnverifiedAssertions.Count.ToString(CultureInfo.InvariantCulture)} uncited claim(s)");
        }

        // With no counts and no uncited claims, the summary says so explicitly rather than showing
        // a bare prefix. For example, 3 verified and 1 mismatch gives "Claim check — ✓ 3
        // citation(s) verified · ✗ 1 quote mismatch".
        return parts.Count == 0
            ? "Claim check — nothing citable in this answer"
            : "Claim check — " + string.Join(" · ", parts);
    }

    private static string ComposeTruncationNotice(AnswerVerification verification)
    {
        var parts = new List<string>();
        if (verification.AnswerTruncated)
        {
            parts.Add("This answer was longer than the claim checker scans — the tail was NOT checked.");
        }

        if (verification.CitationsTruncated)
        {
            // These caps are fixed text in the message. Nothing here reads them from the
            // verification.
            var cap = 200.ToString(CultureInfo.InvariantCulture);
            parts.Add($"Only the first {cap} citations were checked — the rest were NOT.");
        }
        if (verification.AssertionsTruncated)
        {
            var cap = 20.ToString(CultureInfo.InvariantCulture);
            parts.Add($"Only the first {cap} uncited claims are listed — there were more.");
        }

        // Returns "" when nothing was truncated, which makes HasVerificationTruncationNotice
        // false.
        return string.Join(' ', parts);
    }

    public static ChatMessageItem Typing() => new(ChatItemKind.Typing, string.Empty);

    /// <summary>
    /// An analytic chart rendered as its own transcript bubble. LILA's reply is a
    /// stream of text tokens and nothing else, so a view surface the model has no way to
    /// place into the conversation itself - this is how it appears there at all.
    ///
    /// <para>
    /// The chart always gets a bubble of its own rather than attaching anywhere:
    /// appending a chart to the reply already in progress would insert a graphic in the
    /// middle of a sentence, which reads like a rendering defect rather than an answer.
    /// A group of related charts arrives as one <c>display_charts</c> call and becomes
    /// one bubble holding several cards, re-issued as the data arrives - rather than as
    /// several competing tool calls, which would draw a series of conflicting pictures
    /// of the same answer and agree on less than any one of them.
    /// </para>
    /// </summary>
    public static ChatMessageItem Chart(Garneno.Core.Models.ChartSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Content is the title: it is what the transcript and the type filter show,
        // and the chart below it says the rest. The bubble's own header is drawn from
        // the spec instead (see ChartBubbleView), because the generic bubble's is
        // "LILA" with a copy button that cannot copy a chart - and this is the same
        // ViewModel and the same data as the Charts tab, so the clipboard text is too.
        return new ChatMessageItem(ChatItemKind.Chart, spec.Title)
        {
            InlineChart = new InlineChartViewModel(spec),
        };
    }

    /// <summary>
    /// A generated artifact (XLSX, CSV, PNG chart, or Markdown) rendered as its own bubble.
    /// The Save command is supplied by the page, which owns the save-to-disk flow.
    /// </summary>
    public static ChatMessageItem Artifact(string title, string fileName, byte[] data, Func<ChatMessageItem, Task> onSave)
    {
        // Only the file name must be non-blank. The title may be empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(onSave);

        var item = new ChatMessageItem(ChatItemKind.Artifact, title)
        {
            ArtifactFileName = fileName,
            ArtifactData = data,
        };

        item.SaveArtifactCommand = new AsyncRelayCommand(() => onSave(item));
        return item;
    }

    public string? ArtifactFileName { get; private set; }
    public byte[]? ArtifactData { get; private set; }

    /// <summary>
    /// Empty or missing data shows nothing rather than "0 B". Units step by 1024 with one optional
    /// decimal: 512 gives "512 B", 1536 gives "1.5 KB", 1048576 gives "1 MB".
    /// </summary>
    public string ArtifactSizeDisplay =>
        ArtifactData is { Length: > 0 } data ? FormatBytes(data.Length) : string.Empty;

    public IAsyncRelayCommand? SaveArtifactCommand { get; private set; }

    /// <summary>
    /// A failed assistant turn rendered as its own bubble, which <paramref name="presentation"/>'s
    /// own doc comment has always intended. <paramref name="onRetry"/> is supplied by the page,
    /// which alone knows which question to ask again.
    /// </summary>
    public static ChatMessageItem Error(
        LlmErrorPresentation presentation,
        Func<ChatMessageItem, Task>? onRetry,
        Action? onOpenSettings)
    {
        ArgumentNullException.ThrowIfNull(presentation);

        // Retry and settings are offered only when the presentation asks for them and the page
        // supplied a callback. Either one missing hides the button.
        var item = new ChatMessageItem(ChatItemKind.ErrorCard, presentation.Guidance)
        {
            ErrorHeadline = presentation.Headline,
            ErrorDetail = presentation.Detail,
            ErrorKind = presentation.Kind,
            OffersRetry = presentation.OffersRetry && onRetry is not null,
            OffersOpenSettings = presentation.OffersOpenSettings && onOpenSettings is not null,
        };
        // The command is built whenever a callback exists. OffersRetry, not the command's
        // presence, decides whether it is shown.
        if (onRetry is not null)
        {
            item.RetryCommand = new AsyncRelayCommand(() => onRetry(item));
        }

        if (onOpenSettings is not null)
        {
            item.OpenSettingsCommand = new RelayCommand(onOpenSettings);
        }

        return item;
    }

    // Sizes here are file sizes, so the decimal prefixes are honest enough.
    private static string FormatBytes(int bytes) => bytes switch
    {
        < 1024 => $"{bytes.ToString(CultureInfo.InvariantCulture)} B",
        < 1024 * 1024 => $"{(bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture)} KB",
        _ => $"{(bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture)} MB",
    };

    public string ErrorDetail { get; private set; } = string.Empty;

    public string? ErrorHeadline { get; private set; }
    public bool HasErrorDetail => ErrorDetail.Length > 0;

    public LlmErrorKind ErrorKind { get; private set; }
    public bool OffersRetry { get; private set; }

    /// <summary>
    /// The empty string is the "no countdown" state. Setting any text turns HasRetryCountdown on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRetryCountdown))]
    private string _retryCountdownText = string.Empty;
    public bool OffersOpenSettings { get; private set; }

    public IAsyncRelayCommand? RetryCommand { get; private set; }

    public IRelayCommand? OpenSettingsCommand { get; private set; }

    /// <summary>
    /// Whether the error card still shows automatic-retry progress. The banner
    /// <see cref="HasRetryCountdown"/> drives does not live in the transcript this bubble
    /// belongs to, so "retrying shortly…" stays stale here unless the page calls the
    /// bubble's own countdown. The owner supplies the presentation- and
    /// accessibility-relevant property callback.
    /// </summary>
    public bool HasRetryCountdown => RetryCountdownText.Length > 0;

    public string? HandoffHeadline { get; private set; }

    /// <summary>
    /// The exact instrument the model was asked to resolve, or "" for a non-instrument
    /// handoff (a family summary). The stable identity the bubble's own jump command acts on.
    /// </summary>
    public string? HandoffOriginId { get; private set; }

    public InvestigationOriginKind HandoffOriginKind { get; private set; }

    /// <summary>
    /// Re-selects this handoff's origin in the workspace, or <see langword="null"/> when
    /// no jump seam was wired (a fresh thread still holds the block in preview, which is
    /// not something really navigated to). The owner supplies this because the transcript that
    /// holds the seam is the same transcript that owns this item (see <see cref="HandoffContext(InvestigationHandoff,Action{ChatMessageItem})"/>).
    /// </summary>
    public IRelayCommand? JumpToOriginCommand { get; private set; }

    /// <summary>
    /// True only for handoff bubbles built with a jump callback. Every other factory leaves the
    /// command null.
    /// </summary>
    public bool OffersOriginJump => JumpToOriginCommand != null;

    /// <summary>
    /// Names where the button leads per <see cref="HandoffOriginKind"/> (names no
    /// person, so it is fit for the session transcript). Falls back to the old generic
    /// label for an unknown or future kind.
    /// </summary>
    public string HandoffJumpLabel
    {
        get
        {
            // Any origin kind not listed here, including ones added later, falls back to the
            // generic label.
            return HandoffOriginKind switch
            {
                InvestigationOriginKind.LogLine => "⤴ Go to log line",
                InvestigationOriginKind.Finding => "⤴ Go to finding",
            InvestigationOriginKind.AssistantExchange => "⤴ Go to LILA's read",
                _ => "⤴ Go to origin",
            };
        }
    }

    /// <summary>
    /// Disclosures default to expanded. The reasoning and handoff factories override this to
    /// collapsed, and verification sets it from HasProblems.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReasoningHeader))]
    [NotifyPropertyChangedFor(nameof(HandoffHeader))]
    [NotifyPropertyChangedFor(nameof(VerificationHeader))]
    [NotifyPropertyChangedFor(nameof(VisibleReasoningContent))]
    private bool _isExpanded = true;

    public string HandoffHeader => (IsExpanded ? "▾ 📎 handed to LILA: " : "▸ 📎 handed to LILA: ")
        + HandoffHeadline;

    public ObservableCollection<ClaimVerificationItem> VerificationClaims { get; } = new();

    public ObservableCollection<string> UnverifiedAssertions { get; } = new();

    public string VerificationSummary { get; private set; } = string.Empty;

    public string VerificationTruncationNotice { get; private set; } = string.Empty;

    public bool HasUnverifiedAssertions => UnverifiedAssertions.Count > 0;
    public bool HasVerificationTruncationNotice => VerificationTruncationNotice.Length > 0;

    public static string VerificationCaveat =>
        // Stated in the UI as well as below: a citation check and an answer check are not
        // the same claim, and a green expander reads as "this is correct" - which is the
        // one conclusion it never offers.
        "Checks citations against the loaded logs — not whether the surrounding "
        + "explanation is right. An uncited claim, a correct citation with a misleading "
        + "summary, or a wrong conclusion drawn from real lines can all still get through.";

    public string VerificationHeader => (IsExpanded ? "▾ " : "▸ ") + VerificationSummary;

    /// <summary>
    /// An empty calls list yields "🔧 0 tools used". Three calls yield "🔧 3 tools used".
    /// </summary>
    public string ToolSectionHeader => ToolCalls.Count == 1
        ? "🔧 1 tool used"
        : string.Create(CultureInfo.InvariantCulture, $"🔧 {ToolCalls.Count} tools used");

    /// <summary>
    /// The disclosure header: the 💭 glyph marks reasoning text. Carried in chrome,
    /// never hardcoded into persisted content.
    /// </summary>
    public string ReasoningHeader => IsExpanded ? "▾ 💭 reasoning" : "▸ 💭 reasoning";

    /// <summary>
    /// Empty for every non-reasoning kind and for collapsed reasoning. It is re-notified from both
    /// Content and IsExpanded.
    /// </summary>
    public string VisibleReasoningContent => IsReasoning && IsExpanded ? Content : string.Empty;

    public bool HasAttachments => Attachments.Count > 0;

    public ObservableCollection<ToolCallItem> ToolCalls { get; } = new();

    public ObservableCollection<ChatAttachment> Attachments { get; } = new();

    private ChatMessageItem(ChatItemKind kind, string content)
    {
        Kind = kind;
        _content = content;
        // Stored in UTC and converted to local time only for display, so the two time strings
        // follow the machine's current zone.
        Timestamp = DateTimeOffset.UtcNow;
        // CanExecute depends only on Kind, which is fixed at construction, so the command's
        // executability never changes for a given bubble.
        CopyCommand = new AsyncRelayCommand(CopyToClipboardAsync, () => IsCopyable);
    }

    partial void OnContentChanged(string value)
    {
        // Runs only when the generated setter sees a different value. Assigning identical text
        // bumps nothing and leaves the search cache valid.
        ContentVersion++;
    }
}
