/*
 * Runs an AI chat panel. A sent message, or an investigation handed over by another page, becomes
 * both a transcript bubble in Messages and a model turn in _history. RunTurnAsync then streams the
 * agent's events into new bubbles and adds the streamed text back to _history as one assistant
 * turn. The composer sorts pasted and dropped input into image attachments (prepared and
 * optionally redacted), text attachments, or local paths offered as session sources. Each user and
 * assistant turn is also written to the optional recovery journal, and RestoreTurnsAsync replays
 * journaled turns. SetContext supplies the session that tools and the system prompt rely on.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent;
using Garneno.App.Services;
using Garneno.App.Services.Recovery;
using Garneno.Core.Analysis;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Attachments;
using Garneno.Llm.Orchestration;
using Garneno.Llm.Pricing;
using Garneno.Privacy.Attachments;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>A file dropped or picked onto the chat composer, read fully into memory by the view.</summary>
public sealed record ComposerDropFile(string Name, string? LocalPath, byte[] Bytes);

/// <summary>
/// The AI assistant's chat panel (LILA): the transcript, the composer with its pending
/// attachments, the in-conversation search, and the turn loop that streams the
/// <see cref="IChatAgent"/>'s events into transcript bubbles. The session-load coordinator hands
/// it the loaded session through <see cref="SetContext"/>; other pages hand it investigations
/// through <see cref="SubmitHandoffAsync"/>.
/// </summary>
public sealed partial class ChatPanelViewModel : ObservableObject
{
    /// <summary>Text attachments above this size are offered as a session source instead.</summary>
    private const int MaxTextAttachmentBytes = 512 * 1024;

    /// <summary>
    /// Compared against the lower-cased result of Path.GetExtension, which keeps the leading dot,
    /// so entries must be lower-case and dotted.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp"];

    /// <summary>
    /// Files with these extensions are decoded as UTF-8 and attached only up to
    /// MaxTextAttachmentBytes. A larger one with a local path is offered as a session source
    /// instead.
    /// </summary>
    private static readonly string[] TextExtensions =
    [
        ".txt", ".log", ".md", ".json", ".csv", ".tsv", ".yaml", ".yml", ".ini", ".conf", ".xml", ".html", ".htm",
    ];

    private readonly IChatAgent _agent;
    private readonly IAiAvailabilityService _aiAvailability;
    private readonly IClipboardService? _clipboard;
    private readonly IClipboardImageReader? _imageReader;
    private readonly IImageRedactionEditor? _redactionEditor;
    private readonly ChatArtifactBuilder? _artifactBuilder;
    private readonly IFileDialogService? _fileDialog;
    private readonly ISettingsStore? _settingsStore;
    private readonly IModelPricingResolver? _pricing;
    private readonly IAttachmentPreparer _preparer;
    private readonly ISessionRecoveryService? _recovery;
    private readonly ILogger<ChatPanelViewModel> _logger;
    /// <summary>
    /// The model-facing conversation, kept apart from Messages. It holds no tool, chart, artifact
    /// or error bubbles. A handoff's user turn here carries the model-context block that the
    /// transcript shows as a separate bubble.
    /// </summary>
    private readonly List<ChatMessage> _history = [];
    /// <summary>
    /// Charts gathered across all turns, passed to the artifact builder. ClearConversation is the
    /// only place that empties it.
    /// </summary>
    private readonly List<ChartSpec> _charts = [];
    /// <summary>
    /// The bubbles matching the current search, in transcript order. _searchIndex points into it,
    /// and -1 means no current hit.
    /// </summary>
    private readonly List<ChatMessageItem> _searchHits = [];
    private IAgentContext? _agentContext;
    private SessionContext? _session;
    private IReadOnlyList<FindingCard> _findings = [];
    private string? _modelId;
    /// <summary>
    /// The paths waiting on the "load as source" offer. Each drop replaces the list, and accepting
    /// the offer empties it.
    /// </summary>
    private IReadOnlyList<string> _offeredPaths = [];
    private int _searchIndex = -1;
    /// <summary>
    /// Numbers pasted-text attachment names. ClearConversation does not reset it, so names keep
    /// counting up within the panel's lifetime.
    /// </summary>
    private int _pastedTextCount;

    public ChatPanelViewModel(
        IChatAgent agent,
        IAiAvailabilityService aiAvailability,
        ILogger<ChatPanelViewModel> logger,
        IClipboardService? clipboard = null,
        IClipboardImageReader? imageReader = null,
        IImageRedactionEditor? redactionEditor = null,
        ChatArtifactBuilder? artifactBuilder = null,
        IFileDialogService? fileDialog = null,
        ISettingsStore? settingsStore = null,
        IModelPricingResolver? pricing = null,
        IAttachmentPreparer? preparer = null,
        ISessionRecoveryService? recovery = null)
    {
        _agent = agent;
        _aiAvailability = aiAvailability;
        _clipboard = clipboard;
        _imageReader = imageReader;
        _redactionEditor = redactionEditor;
        _artifactBuilder = artifactBuilder;
        _fileDialog = fileDialog;
        _settingsStore = settingsStore;
        _logger = logger;
        _pricing = pricing;
        // With no preparer injected, a default AttachmentPreparer is used, so _preparer is never
        // null.
        _preparer = preparer ?? new AttachmentPreparer();
        _recovery = recovery;
        // NeedsApiKey is computed, so the binding and the Send button's enabled state must be
        // refreshed by hand when availability changes.
        _aiAvailability.AvailabilityChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(NeedsApiKey));
            SendCommand.NotifyCanExecuteChanged();
        };
        // HasPendingAttachments, PendingAttachmentSummary and CanSend all read the collection's
        // count, so every add, remove or clear must re-raise them.
        PendingAttachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasPendingAttachments));
            OnPropertyChanged(nameof(PendingAttachmentSummary));
            SendCommand.NotifyCanExecuteChanged();
        };
        // This also fires on removals and on Clear, when NewItems is null. The callback therefore
        // runs after every change, not just after additions.
        Messages.CollectionChanged += (_, e) =>
        {
            // Every bubble's copy button writes through the app clipboard.
            foreach (ChatMessageItem item in e.NewItems ?? Array.Empty<ChatMessageItem>()) item.ClipboardService = _clipboard;
            MessageAddedCallback?.Invoke();
        };
    }

    /// <summary>The conversation, oldest first.</summary>
    public ChatTranscriptCollection Messages { get; } = new();

    /// <summary>Files waiting in the composer for the next message.</summary>
    public ObservableCollection<PendingAttachmentItem> PendingAttachments { get; } = new();

    /// <summary>Called by the view after each change of <see cref="Messages"/>, to scroll to the end.</summary>
    public Action? MessageAddedCallback { get; set; }

    /// <summary>Raised when a search step wants a message scrolled into view.</summary>
    public event EventHandler<ScrollToMessageRequestedEventArgs>? ScrollToMessageRequested;

    /// <summary>Raised when the user accepts the offer to load dropped files as session sources.</summary>
    public event EventHandler<LoadAsSourceRequestedEventArgs>? LoadAsSourceRequested;

    /// <summary>Raised by the "Set up AI" button and by an error card's settings link.</summary>
    public event EventHandler? OpenAiSettingsRequested;

    /// <summary>
    /// Editing the text can enable or disable Send through CanSend.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _inputText = string.Empty;

    /// <summary>
    /// A turn in progress disables Send and flips IsIdle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttachmentNotice))]
    private string? _attachmentNotice;

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _searchStatusText = string.Empty;

    /// <summary>
    /// The offer text is also what HasOfferedSource tests to show or hide the offer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOfferedSource))]
    private string? _offeredSourceMessage;

    /// <summary>
    /// Drives whether the offer's load command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadOfferedAsSourceCommand))]
    private bool _canLoadOfferedSource;

    public bool IsIdle => !IsBusy;

    /// <summary>True while no AI provider is usable: the composer gives way to the set-up card.</summary>
    public bool NeedsApiKey => !_aiAvailability.IsAvailable;

    public bool HasAttachmentNotice => !string.IsNullOrEmpty(AttachmentNotice);

    public bool HasPendingAttachments => PendingAttachments.Count > 0;

    /// <summary>
    /// For example, 3 pending files give "3 files will be sent with your next message". The
    /// invariant culture keeps the number free of locale formatting.
    /// </summary>
    public string PendingAttachmentSummary => PendingAttachments.Count switch
    {
        0 => string.Empty,
        1 => "1 file will be sent with your next message",
        var n => string.Create(CultureInfo.InvariantCulture, $"{n} files will be sent with your next message"),
    };

    public bool HasOfferedSource => !string.IsNullOrEmpty(OfferedSourceMessage);

    public string OfferedSourceButtonText => _offeredPaths.Count == 1 ? "Load as a session source" : "Load as session sources";

    /// <summary>Hands the chat the loaded session: what its tools read and what its prompt summarizes.</summary>
    public void SetContext(SessionContext context, IAgentContext agentContext, IReadOnlyList<FindingCard> findings, string? modelId)
    {
        // All three references are required; only the model id may be null.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(agentContext);
        ArgumentNullException.ThrowIfNull(findings);
        _session = context;
        _agentContext = agentContext;
        _findings = findings;
        _modelId = modelId;
    }

    /// <summary>
    /// Whitespace-only text with no pending attachments cannot be sent, but attachments alone with
    /// empty text can.
    /// </summary>
    private bool CanSend() =>
        !IsBusy && !NeedsApiKey && (!string.IsNullOrWhiteSpace(InputText) || PendingAttachments.Count > 0);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // After trimming the text may be empty when only attachments are sent.
        var text = InputText.Trim();
        // The attachments are copied out before Clear below empties the composer collection.
        var attachments = PendingAttachments.Select(p => p.Attachment).ToList();
        InputText = string.Empty;
        PendingAttachments.Clear();
        AttachmentNotice = null;
        Messages.Add(attachments.Count > 0 ? ChatMessageItem.User(text, attachments) : ChatMessageItem.User(text));
        // The history turn gets null rather than an empty list when nothing is attached.
        AddUserTurn(ChatMessage.User(text, attachments.Count > 0 ? attachments : null));
        // The journal keeps only the text; attachments are not recorded.
        await JournalAsync(ChatMessage.UserRole, text).ConfigureAwait(true);
        // A turn started from the composer cannot be cancelled, since no token is passed.
        await RunTurnAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Puts a handed-off investigation into the conversation — its model-context block as a
    /// disclosure, then the user's own prompt as the ask — and runs the turn.
    /// </summary>
    public async Task<InvestigationHandoffResult> SubmitHandoffAsync(InvestigationHandoff handoff, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        // Availability is checked before busyness, so an unavailable provider reports
        // AiUnavailable even while a turn runs.
        if (NeedsApiKey) return new InvestigationHandoffResult(InvestigationHandoffDisposition.AiUnavailable);
        if (IsBusy) return new InvestigationHandoffResult(InvestigationHandoffDisposition.ChatBusy);

        Messages.Add(ChatMessageItem.HandoffContext(handoff));
        // With a blank prompt, the card summary stands in as the question shown and sent.
        var ask = string.IsNullOrWhiteSpace(handoff.Prompt) ? handoff.ComposeCardSummary() : handoff.Prompt;
        Messages.Add(ChatMessageItem.User(ask));
        // The model sees the context block and the ask joined by a blank line. The journal below
        // records only the ask.
        AddUserTurn(ChatMessage.User(handoff.ComposeModelContext() + "\n\n" + ask));
        await JournalAsync(ChatMessage.UserRole, ask).ConfigureAwait(true);
        await RunTurnAsync(cancellationToken).ConfigureAwait(true);
        // Submitted is returned once the turn ends, including when it ended with an error card or
        // was cancelled.
        return new InvestigationHandoffResult(InvestigationHandoffDisposition.Submitted);
    }

    /// <summary>
    /// Appends a user turn. A user turn that a failed reply left unanswered is replaced, so the
    /// history keeps alternating user and assistant turns as the providers require.
    /// </summary>
    private void AddUserTurn(ChatMessage turn)
    {
        // Example: a failed reply leaves history as [user A]. Sending B replaces A, giving [user
        // B], not [user A, user B].
        if (_history.Count > 0 && _history[^1].Role == ChatMessage.UserRole) _history.RemoveAt(_history.Count - 1);
        _history.Add(turn);
    }

    /// <summary>Streams one agent turn over <see cref="_history"/> into the transcript.</summary>
    private async Task RunTurnAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        // A typing placeholder shows until the first event arrives and is removed again in finally
        // in case none arrives.
        var typing = ChatMessageItem.Typing();
        Messages.Add(typing);
        ChatMessageItem? reply = null;
        var replyText = new StringBuilder();
        try
        {
            // Tools are offered only when the agent supports them and SetContext has supplied an
            // agent context.
            var toolsAvailable = _agent.ToolsAvailable && _agentContext is not null;
            var webSearch = await _agent.GetWebSearchStatusAsync(cancellationToken).ConfigureAwait(true);
            var systemPrompt = ComposeSystemPrompt(toolsAvailable, webSearch);
            // The spread passes the agent a new list built from _history rather than the list
            // itself.
            await foreach (var evt in _agent.RespondAsync(systemPrompt, [.. _history], _agentContext, cancellationToken)
                               .ConfigureAwait(true))
            {
                // Only the first removal does anything; later ones find no placeholder.
                Messages.Remove(typing);
                switch (evt)
                {
                    case AgentText text:
                        // The reply bubble is created lazily. Tool sections, charts and artifacts
                        // reset it, so text after them starts a new bubble, while replyText keeps
                        // gathering all text for one history entry.
                        if (reply is null)
                        {
                            reply = ChatMessageItem.Lila(string.Empty);
                            Messages.Add(reply);
                        }

                        reply.AppendContent(text.Text);
                        replyText.Append(text.Text);
                        break;
                    case AgentToolSection section:
                        Messages.Add(ChatMessageItem.FromToolSection(section.Calls));
                        // Text after the tools reads as a new bubble below them.
                        reply = null;
                        break;
                    case AgentChart chart:
                        _charts.Add(chart.Spec);
                        Messages.Add(ChatMessageItem.Chart(chart.Spec));
                        reply = null;
                        break;
                    case AgentArtifact artifact:
                        await AddArtifactAsync(artifact.Spec, cancellationToken).ConfigureAwait(true);
                        reply = null;
                        break;
                    // An error leaves no assistant turn when no text was streamed, so the user
                    // turn stays at the history's tail for RetryAsync.
                    case AgentError error:
                        Messages.Add(ChatMessageItem.Error(LlmErrorPresenter.Present(error), RetryAsync,
                            () => OpenAiSettingsRequested?.Invoke(this, EventArgs.Empty)));
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled turn keeps what was streamed so far.
        }
        finally
        {
            Messages.Remove(typing);
            // Text streamed before a cancellation or failure still becomes an assistant turn,
            // keeping the history alternating.
            if (replyText.Length > 0) _history.Add(ChatMessage.Assistant(replyText.ToString()));
            IsBusy = false;
        }

        // Journaling happens after finally, so it is skipped when a non-cancellation exception
        // escapes the loop.
        if (replyText.Length > 0) await JournalAsync(ChatMessage.AssistantRole, replyText.ToString()).ConfigureAwait(true);
    }

    /// <summary>Keeps a turn in the session-recovery journal, so a crashed session brings its chat back.</summary>
    private Task JournalAsync(string role, string content) => JournalAsync(new RecoveryChatTurn(DateTimeOffset.UtcNow, role, content));

    private async Task JournalAsync(params IReadOnlyList<RecoveryChatTurn> turns)
    {
        // Without a recovery service nothing is journaled.
        if (_recovery is null) return;
        try
        {
            // Turns are appended one at a time, in order; an IO or access failure stops the
            // remaining turns and is only logged.
            foreach (var turn in turns) await _recovery.AppendTurnAsync(turn).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogJournalFailed(ex);
        }
    }

    /// <summary>
    /// Puts a recovered session's chat turns back into the conversation, oldest first, each with its
    /// own time, and journals them into this session's recovery journal.
    /// </summary>
    public Task RestoreTurnsAsync(IReadOnlyList<RecoveryChatTurn> turns)
    {
        foreach (var turn in turns)
        {
            // User turns go through AddUserTurn, so consecutive user turns collapse to the last
            // one. Assistant turns are appended directly.
            if (turn.Role == ChatMessage.UserRole) AddUserTurn(ChatMessage.User(turn.Content));
            else _history.Add(ChatMessage.Assistant(turn.Content));
        }

        // All restored bubbles are added in one AddRange call, each carrying its own recorded
        // timestamp.
        Messages.AddRange([.. turns.Select(t => ChatMessageItem.Restored(t.Role == ChatMessage.UserRole, t.Content, t.TimestampUtc))]);
        // Sets the clipboard service on every bubble in the transcript, not only the restored
        // ones.
        foreach (var item in Messages) item.ClipboardService = _clipboard;
        // The restored turns are journaled again, this time into the current session's journal.
        return JournalAsync([.. turns]);
    }

    /// <summary>Empties the conversation when the session closes, so a new session starts without the old turns.</summary>
    public void ClearConversation()
    {
        // Pending attachments, search state, the offered sources and the context from SetContext
        // are left as they are.
        Messages.Clear();
        _history.Clear();
        _charts.Clear();
    }

    /// <summary>Asks the failed question again: the last user turn is still the history's tail.</summary>
    private async Task RetryAsync(ChatMessageItem errorCard)
    {
        // Retries only when no turn runs and the last history turn is an unanswered user turn.
        // Otherwise the error card stays.
        if (IsBusy || _history.Count == 0 || _history[^1].Role != ChatMessage.UserRole) return;
        Messages.Remove(errorCard);
        // The turn reruns over the existing history; no new user turn is added.
        await RunTurnAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the prompt in this order: fixed role text, grounding contract, optional capability
    /// manifest, then the session summary block.
    /// </summary>
    private string ComposeSystemPrompt(bool toolsAvailable, WebSearchStatus webSearch)
    {
        var prompt = new StringBuilder(
            "You are LILA, the log-analysis assistant inside Garneno. You help an engineer understand the log " +
            "sources loaded in their session: what happened, when, and why. Be concise and concrete.\n\n");
        prompt.Append(LilaGroundingContract.ComposeSection(toolsAvailable)).Append("\n\n");
        var manifest = LilaCapabilityManifest.ComposeSection(toolsAvailable, webSearch);
        // The manifest section is skipped when it composes to an empty string.
        if (manifest.Length > 0) prompt.Append(manifest).Append("\n\n");
        prompt.Append("--- SESSION SUMMARY ---\n");
        if (_session is null)
        {
            prompt.Append("No log sources are loaded yet.\n");
        }
        else
        {
            prompt.Append("Loaded sources: ").Append(string.Join(", ", _session.Sources.Select(s => s.DisplayName))).Append('\n');
            if (!string.IsNullOrWhiteSpace(_session.UserObjective))
                prompt.Append("The user's objective: ").Append(_session.UserObjective).Append('\n');
            // At most the first 25 findings are listed, by title only.
            foreach (var card in _findings.Take(25))
                prompt.Append("Finding: ").Append(card.Title).Append('\n');
        }

        return prompt.Append("--- END SESSION SUMMARY ---").ToString();
    }

    private async Task AddArtifactAsync(ArtifactSpec spec, CancellationToken cancellationToken)
    {
        // Without both the builder and the settings store, an artifact event adds nothing.
        if (_artifactBuilder is null || _settingsStore is null) return;
        try
        {
            // Settings are reloaded for each artifact, so masking follows the current saved
            // settings.
            var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(true);
            var built = await _artifactBuilder.BuildAsync(spec, _findings, _session?.Sources ?? [], _charts,
                ReportMaskingPolicyMapper.FromSettings(settings), cancellationToken).ConfigureAwait(true);
            // A null build result adds no bubble and no log entry.
            if (built is not null)
                Messages.Add(ChatMessageItem.Artifact(built.Title, built.FileName, built.Data, SaveArtifactAsync));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
        {
            LogArtifactFailed(ex, spec.Title);
        }
    }

    private async Task SaveArtifactAsync(ChatMessageItem item)
    {
        // Saving needs the dialog service and both the artifact's file name and data.
        if (_fileDialog is null || item.ArtifactFileName is not { } name || item.ArtifactData is not { } data) return;
        var path = await _fileDialog.SaveFileAsync("Save file", name).ConfigureAwait(true);
        // A cancelled dialog returns null and nothing is written.
        if (path is not null) await File.WriteAllBytesAsync(path, data).ConfigureAwait(true);
    }

    [RelayCommand]
    private void OpenAiSettings() => OpenAiSettingsRequested?.Invoke(this, EventArgs.Empty);

    // ---------------- Composer intake ----------------

    /// <summary>
    /// Ctrl+V: an image on the clipboard becomes an attachment; anything else is left to the
    /// text box (<see cref="ComposerPasteOutcome.PasteTextIntoComposer"/>).
    /// </summary>
    public async Task<ComposerPasteOutcome> PasteIntoComposerAsync(CancellationToken cancellationToken = default)
    {
        // Without an image reader every paste is left to the text box.
        if (_imageReader is null) return ComposerPasteOutcome.PasteTextIntoComposer;
        var result = await _imageReader.TryReadImageAsync(cancellationToken).ConfigureAwait(true);
        switch (result.Status)
        {
            // An Image status with null bytes matches no case and falls to the default, so the
            // text box handles the paste.
            case Garneno.Llm.Orchestration.ClipboardImageStatus.Image when result.Bytes is { } bytes:
                AttachmentNotice = TryAddImage(result.FileName ?? "pasted-image.png", result.MediaType ?? "image/png", bytes);
                // TryAddImage returns null on success, so a null notice means the image was
                // queued.
                return AttachmentNotice is null ? ComposerPasteOutcome.ImageAttached : ComposerPasteOutcome.ImageRefused;
            case Garneno.Llm.Orchestration.ClipboardImageStatus.Unsupported:
                AttachmentNotice = $"That image format can't be attached ({result.Detail}). Save it as PNG or JPEG and attach the file.";
                return ComposerPasteOutcome.ImageRefused;
            case Garneno.Llm.Orchestration.ClipboardImageStatus.Failed:
                AttachmentNotice = $"The clipboard couldn't be read — {result.Detail}";
                return ComposerPasteOutcome.ClipboardImageUnavailable;
            default:
                return ComposerPasteOutcome.PasteTextIntoComposer;
        }
    }

    /// <summary>Queues a long pasted text as a text-file attachment; false while a turn runs.</summary>
    public bool TryQueueTextArtifact(string text)
    {
        // Empty text is refused along with pastes during a turn; the counter advances only for
        // queued text.
        if (IsBusy || string.IsNullOrEmpty(text)) return false;
        _pastedTextCount++;
        // The first paste is named pasted-text-1.txt, the second pasted-text-2.txt, and so on.
        var name = string.Create(CultureInfo.InvariantCulture, $"pasted-text-{_pastedTextCount}.txt");
        PendingAttachments.Add(new PendingAttachmentItem(ChatAttachment.TextFile(name, text), RemovePending));
        AttachmentNotice = $"The pasted text ({text.Length:N0} characters) is attached as {name}.";
        return true;
    }

    /// <summary>
    /// Takes in dropped or picked files: images and small text files become attachments, other
    /// files with a local path are offered as session sources, the rest are refused with a notice.
    /// </summary>
    public Task AddComposerDropAsync(IReadOnlyList<ComposerDropFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var notices = new List<string>();
        var offered = new List<string>();
        foreach (var file in files)
        {
            // Lower-casing lets "photo.PNG" match ".png".
            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (ImageExtensions.Contains(extension))
            {
                // Only .png, or any unmatched image extension, falls to image/png.
                var mediaType = extension switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    _ => "image/png",
                };
                if (TryAddImage(file.Name, mediaType, file.Bytes) is { } refusal) notices.Add(refusal);
            }
            else if (TextExtensions.Contains(extension) && file.Bytes.Length <= MaxTextAttachmentBytes)
            {
                PendingAttachments.Add(new PendingAttachmentItem(
                    ChatAttachment.TextFile(file.Name, Encoding.UTF8.GetString(file.Bytes)), RemovePending));
            }
            else if (file.LocalPath is { } path)
            {
                offered.Add(path);
            }
            else
            {
                // MaxTextAttachmentBytes / 1024 is 524288 / 1024, so the notice says 512 KB.
                notices.Add($"{file.Name} can't be attached — only images and text files up to {MaxTextAttachmentBytes / 1024} KB can.");
            }
        }

        // Each drop replaces the previous notice; a drop with no refusals clears it.
        AttachmentNotice = notices.Count > 0 ? string.Join(Environment.NewLine, notices) : null;
        // Called even with no offered paths, so a drop always withdraws any earlier offer.
        OfferSources(offered);
        return Task.CompletedTask;
    }

    private void OfferSources(IReadOnlyList<string> paths)
    {
        _offeredPaths = paths;
        OfferedSourceMessage = paths.Count switch
        {
            0 => null,
            1 => $"{Path.GetFileName(paths[0])} is too large or not a format the chat can attach. Load it as a session source so LILA can search it.",
            _ => string.Create(CultureInfo.InvariantCulture,
                $"{paths.Count} files are too large or not a format the chat can attach. Load them as session sources so LILA can search them."),
        };
        // Enabling the command only with paths keeps an empty offer from being loaded.
        CanLoadOfferedSource = paths.Count > 0;
        // OfferedSourceButtonText reads _offeredPaths directly, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(OfferedSourceButtonText));
    }

    [RelayCommand(CanExecute = nameof(CanLoadOfferedSource))]
    private void LoadOfferedAsSource()
    {
        // The paths are captured before OfferSources replaces the field with an empty list.
        var paths = _offeredPaths;
        OfferSources([]);
        // The offer is withdrawn before the event fires, so the handler sees the panel already
        // cleared.
        LoadAsSourceRequested?.Invoke(this, new LoadAsSourceRequestedEventArgs(paths));
    }

    /// <summary>Prepares and queues an image; returns why it was refused, or null once queued.</summary>
    private string? TryAddImage(string fileName, string mediaType, byte[] bytes)
    {
        try
        {
            // A fresh image starts with no redaction boxes at the standard resolution tier.
            var prepared = _preparer.PrepareImage(bytes, fileName, mediaType, [], ImageResolutionTier.Standard);
            // The original bytes and media type are kept for re-preparing on redaction. The
            // redaction callback is wired only when an editor exists.
            PendingAttachments.Add(new PendingAttachmentItem(prepared, RemovePending, _redactionEditor is null ? null : RedactPendingAsync, bytes, mediaType, _pricing, _modelId));
            return null;
        }
        catch (LlmAttachmentException ex)
        {
            return $"{fileName} can't be attached — {ex.Message}";
        }
    }

    private void RemovePending(PendingAttachmentItem item) => PendingAttachments.Remove(item);

    /// <summary>Opens the redaction editor and re-prepares the image from its original bytes.</summary>
    private async Task RedactPendingAsync(PendingAttachmentItem item)
    {
        var attachment = item.Attachment;
        // _redactionEditor is non-null here because TryAddImage wires this callback only when an
        // editor is present.
        var boxes = await _redactionEditor!.EditAsync(new RedactionEditRequest(
            attachment.FileName, attachment.Bytes, attachment.PixelWidth, attachment.PixelHeight,
            attachment.OriginalPixelWidth, attachment.OriginalPixelHeight, item.Redactions)).ConfigureAwait(true);
        // A null result means the editor closed without a change, so the attachment stays as it
        // was.
        if (boxes is null) return;
        try
        {
            // Each redaction re-prepares from the original bytes with the full new box set, not
            // from the already prepared image.
            var prepared = _preparer.PrepareImage(item.OriginalBytes, attachment.FileName, item.OriginalMediaType, boxes, ImageResolutionTier.Standard);
            item.ReplaceAttachment(prepared, boxes);
        }
        catch (LlmAttachmentException ex)
        {
            // On failure the previous attachment and its redactions are kept, and only the notice
            // changes.
            AttachmentNotice = $"{attachment.FileName} couldn't be redacted — {ex.Message}";
        }
    }

    // ---------------- Search ----------------

    public void OpenSearch()
    {
        IsSearchOpen = true;
        // Recomputing on open lets an existing query pick up bubbles added while search was
        // closed.
        UpdateSearch();
    }

    public void CloseSearch()
    {
        IsSearchOpen = false;
        // Emptying the query fires OnSearchQueryChanged, which clears the hit highlights.
        SearchQuery = string.Empty;
    }

    public void NextSearchMatch() => StepSearch(1);

    public void PreviousSearchMatch() => StepSearch(-1);

    partial void OnSearchQueryChanged(string value) => UpdateSearch();

    private void UpdateSearch()
    {
        // The old hits' highlights are cleared before rescanning, so no stale highlight survives a
        // query change.
        foreach (var hit in _searchHits)
        {
            hit.IsSearchHit = false;
            hit.IsCurrentSearchHit = false;
        }

        _searchHits.Clear();
        _searchIndex = -1;
        var query = SearchQuery.Trim();
        if (query.Length == 0)
        {
            SearchStatusText = string.Empty;
            return;
        }

        // Scanning oldest-first keeps _searchHits in transcript order for stepping.
        foreach (var message in Messages)
        {
            if (!message.MatchesSearch(query)) continue;
            message.IsSearchHit = true;
            _searchHits.Add(message);
        }

        if (_searchHits.Count == 0)
        {
            SearchStatusText = "No matches";
            return;
        }

        // Stepping forward from -1 selects index 0, the oldest match.
        StepSearch(1);
    }

    private void StepSearch(int direction)
    {
        if (_searchHits.Count == 0) return;
        // Only the previous current hit loses its current mark; it stays highlighted as a hit.
        if (_searchIndex >= 0) _searchHits[_searchIndex].IsCurrentSearchHit = false;
        // Wraps in both directions. With 3 hits, stepping back from 0 gives ((-1 % 3) + 3) % 3 =
        // 2, and stepping forward from 2 gives ((3 % 3) + 3) % 3 = 0.
        _searchIndex = ((_searchIndex + direction) % _searchHits.Count + _searchHits.Count) % _searchHits.Count;
        var current = _searchHits[_searchIndex];
        current.IsCurrentSearchHit = true;
        SearchStatusText = string.Create(CultureInfo.InvariantCulture, $"{_searchIndex + 1} of {_searchHits.Count}");
        // The view scrolls the selected bubble into view through this event.
        ScrollToMessageRequested?.Invoke(this, new ScrollToMessageRequestedEventArgs(current));
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Chat artifact '{Title}' could not be built")]
    private partial void LogArtifactFailed(Exception ex, string title);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "A chat turn could not be kept in the recovery journal")]
    private partial void LogJournalFailed(Exception ex);
}
