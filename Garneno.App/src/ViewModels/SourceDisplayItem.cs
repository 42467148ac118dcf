using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;

using Garneno.App.Services;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// Observable-backed display model for the source chip-deck (<see cref="MainViewModel.Sources"/>).
/// Wraps a <see cref="LogSource"/> and exposes pre-formatted strings for binding.
/// </summary>
public sealed partial class SourceDisplayItem : ObservableObject
{
    /// <summary>
    /// Detected log subtype from <c>LogClassifier</c>.  Updated asynchronously after the
    /// initial <see cref="SourceDisplayItem"/> is added to the collection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubtypeStatus), nameof(SubtypeConfidenceTier))]
    private string? _detectedSubtype;

    /// <summary>Classifier confidence (0.0–1.0); updated after detection completes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubtypeStatus), nameof(SubtypeConfidenceTier))]
    private double _detectionConfidence;

    /// <summary>Human-readable subtype expansion; shown as a chip tooltip.</summary>
    [ObservableProperty]
    private string? _detectedSubtypeDescription;

    /// <summary>True while the subtype detection task is still running for this source.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubtypeStatus), nameof(SubtypeConfidenceTier))]
    private bool _isDetecting;

    /// <summary>
    /// True when this source's UTC-normalized time range does not overlap the other
    /// sources loaded in the session — a pre-existing timezone mismatch that
    /// timestamp normalization did not repair (cross-timezone investigation in
    /// progress, or an unselected candidate).  Updated each time a source finishes
    /// loading and when a timezone candidate is selected.
    /// </summary>
    [ObservableProperty]
    private bool _isTemporallyDivergent;

    // ── Load-stage outcome (render-time state) ───────────────────────────────
    //
    // The chip strip renders three stages (Read / Type / AI) against the load
    // pipeline.  Each stage resolves to one of four outcomes: Pending (not yet
    // reached), Active (in flight), Complete (succeeded with output), Skipped
    // (intentionally bypassed — distinct from a failure).  Skipped is the load-
    // bearing case; it must render in a distinct state with a non-failure color.

    /// <summary>Read-and-parse stage outcome — file IO, parsing, entity extraction.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsReadStageActive),
        nameof(IsReadStageComplete),
        nameof(IsReadStageSkipped),
        nameof(IsReadStageFailed),
        nameof(ReadTooltip),
        nameof(IsLoadFailed),
        nameof(IsLoadComplete),
        nameof(ShouldShowChipStrip))]
    private StageOutcome _readOutcome;

    /// <summary>Type-detection stage outcome — LogClassifier subtype inference.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsTypeStageActive),
        nameof(IsTypeStageComplete),
        nameof(IsTypeStageSkipped),
        nameof(IsTypeStageFailed),
        nameof(TypeTooltip),
        nameof(IsLoadFailed),
        nameof(IsLoadComplete),
        nameof(ShouldShowChipStrip))]
    private StageOutcome _typeOutcome = StageOutcome.Pending;

    /// <summary>AI-assessment stage outcome — subscription-CLI first-pass agent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsAiStageActive),
        nameof(IsAiStageComplete),
        nameof(IsAiStageSkipped),
        nameof(IsAiStageFailed),
        nameof(AiTooltip),
        nameof(IsLoadFailed),
        nameof(IsLoadComplete),
        nameof(ShouldShowChipStrip))]
    private StageOutcome _aiOutcome = StageOutcome.Pending;

    /// <summary>Read-stage reason copy, rendered in the Read chip ToolTip when <see cref="ReadOutcome"/> is Skipped or Failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadTooltip))]
    private string? _readSkipReason;

    /// <summary>Pre-classification reason copy, rendered in the Type chip ToolTip when <see cref="TypeOutcome"/> is Skipped or Failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TypeTooltip))]
    private string? _typeSkipReason;

    /// <summary>Pre-AI reason copy, rendered in the AI chip ToolTip when <see cref="AiOutcome"/> is Skipped or Failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AiTooltip))]
    private string? _aiSkipReason;

    /// <summary>Identifier of the parsed source; <see cref="Guid.Empty"/> while the file is still loading.</summary>
    public Guid SourceId { get; }

    /// <summary>True when an editcap binary is available and this source's extension is in
    /// the editcap auto-detect list — set after loading, disabled while a convert is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEditcapConvertAction))]
    private bool _canConvertViaEditcap;

    /// <summary>True while this source is being converted to pcapng in the background; the
    /// toolbar convert button still shows in this state but renders its indeterminate
    /// busy indicator instead of the static Wireshark arrow.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEditcapConvertAction))]
    private bool _isConvertingViaEditcap;

    /// <summary>Absolute path to the source file on disk.</summary>
    public string FilePath { get; }

    /// <summary>Short display name shown on the chip.</summary>
    public string DisplayName { get; }

    /// <summary>Detected log format string (e.g. "CLF", "SysLog").</summary>
    public string Format { get; }

    /// <summary>Raw line count of the source file.</summary>
    public long LineCount { get; }

    /// <summary>Size of the source file in bytes.</summary>
    public long ByteLength { get; }

    /// <summary>
    /// Raw log-line count formatted with thousands separators — intentionally not
    /// abbreviated, unlike other count displays app-wide.
    /// </summary>
    public string LineCountDisplay =>
        LineCount.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Human-readable file size in B (under 1 KB), KB (under 1 MB), or MB,
    /// using binary (1024-based) units.
    /// </summary>
    public string FileSizeDisplay
    {
        get
        {
            // 1_048_576 is 1024 × 1024. Dividing by a double keeps the single F1 decimal, so
            // 1,572,864 bytes shows as "1.5 MB". Invariant culture always uses '.' as the decimal
            // separator, whatever the user's locale.
            if (ByteLength >= 1_048_576)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"{ByteLength / 1_048_576.0:F1} MB");
            }

            // 1536 bytes shows as "1.5 KB". Exactly 1024 bytes gives "1.0 KB".
            if (ByteLength >= 1024)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"{ByteLength / 1024.0:F1} KB");
            }

            // Values below 1024 are shown as whole bytes, for example "1023 B". The loading
            // constructor's zero length shows as "0 B".
            return string.Create(CultureInfo.InvariantCulture, $"{ByteLength} B");
        }
    }

    /// <summary>True only for a convert-capable source that is not already mid-convert —
    /// drives whether the chip's Convert via Wireshark toolbar action renders at all.</summary>
    public bool ShowEditcapConvertAction => CanConvertViaEditcap && !IsConvertingViaEditcap;

    /// <summary>True when the file is a recognized binary-content log type (evtx,
    /// pcapng, dumps, compressed archives, …).  Gates <see cref="RefreshCanOpenLogFile"/>:
    /// the Log File text viewer must never be handed a binary file.</summary>
    public bool HasBinaryContent => BinaryContentExtensions.Contains(Path.GetExtension(FilePath));

    /// <summary>
    /// Builds the <see cref="OpenLogFileRequest"/> for this source so that every caller
    /// goes through this one shape rather than each constructing its own.
    /// </summary>
    public OpenLogFileRequest ToOpenLogFileRequest()
    {
        // Guid.Empty marks a source that is still loading. It is passed on as null so the receiver
        // never sees it as a real id.
        Guid? sourceId = SourceId == Guid.Empty ? null : SourceId;
        return new OpenLogFileRequest(FilePath, DisplayName, sourceId, ByteLength);
    }

    /// <summary>
    /// Recomputes <see cref="CanOpenLogFile"/> / <see cref="OpenLogFileDisabledReason"/>
    /// from the file's on-disk presence and recognized content type.
    /// </summary>
    /// <param name="fileExists">The host's check for file presence.</param>
    public void RefreshCanOpenLogFile(Func<string, bool> fileExists)
    {
        // Throws before any check, so a null predicate cannot leave CanOpenLogFile half-updated.
        ArgumentNullException.ThrowIfNull(fileExists);

        // The binary check comes first, so a binary file gets the binary reason even if it was
        // deleted, and fileExists is never called for it.
        if (HasBinaryContent)
        {
            CanOpenLogFile = false;
            OpenLogFileDisabledReason = "Binary content — read it in the Table view instead.";
            return;
        }

        // Extracted archive contents can be removed after loading, so this check has to run each
        // time the method is called.
        if (!fileExists(FilePath))
        {
            CanOpenLogFile = false;
            OpenLogFileDisabledReason = "The file is no longer on disk (extracted archive contents are temporary).";
            return;
        }

        // Both values are reset, so a chip disabled earlier is enabled again once the file is back
        // on disk.
        CanOpenLogFile = true;
        OpenLogFileDisabledReason = null;
    }

    // ── Load-stage predicates ────────────────────────────────────────────────

    /// <summary>True while the read stage is the active work in progress.</summary>
    public bool IsReadStageActive => ReadOutcome == StageOutcome.Active;

    /// <summary>True once the read stage completed successfully.</summary>
    public bool IsReadStageComplete => ReadOutcome == StageOutcome.Complete;

    /// <summary>True when the read stage was bypassed (reader refused a recognized binary input).</summary>
    public bool IsReadStageSkipped => ReadOutcome == StageOutcome.Skipped;

    /// <summary>True when the read stage failed in an unrecoverable way.</summary>
    public bool IsReadStageFailed => ReadOutcome == StageOutcome.Failed;

    /// <summary>True while the type-detection stage is the active work in progress.</summary>
    public bool IsTypeStageActive => TypeOutcome == StageOutcome.Active;

    /// <summary>True once the type-detection stage resolved with a subtype.</summary>
    public bool IsTypeStageComplete => TypeOutcome == StageOutcome.Complete;

    /// <summary>True when type detection was bypassed (read failed, or classifier declined).</summary>
    public bool IsTypeStageSkipped => TypeOutcome == StageOutcome.Skipped;

    /// <summary>True when type detection failed in an unrecoverable way.</summary>
    public bool IsTypeStageFailed => TypeOutcome == StageOutcome.Failed;

    /// <summary>True while the AI-assessment stage is the active work in progress.</summary>
    public bool IsAiStageActive => AiOutcome == StageOutcome.Active;

    /// <summary>True once the AI-assessment stage completed successfully.</summary>
    public bool IsAiStageComplete => AiOutcome == StageOutcome.Complete;

    /// <summary>True when AI assessment was bypassed (read or type failed first).</summary>
    public bool IsAiStageSkipped => AiOutcome == StageOutcome.Skipped;

    /// <summary>True when the AI-assessment stage failed in an unrecoverable way.</summary>
    public bool IsAiStageFailed => AiOutcome == StageOutcome.Failed;

    /// <summary>
    /// Hover copy for the Read stage chip, reflecting the current
    /// <see cref="ReadOutcome"/>.  On Skipped or Failed surfaces
    /// <see cref="ReadSkipReason"/> when one was recorded.
    /// </summary>
    public string ReadTooltip => ReadOutcome switch
    {
        StageOutcome.Complete => string.Create(
            CultureInfo.InvariantCulture,
            $"Read {LineCountDisplay} lines from {FileSizeDisplay}."),
        StageOutcome.Active => "Reading file bytes, parsing log lines, extracting entities and timezone…",
        StageOutcome.Skipped => ReadSkipReason is { Length: > 0 } skipReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Read skipped — {skipReason}.")
            : "Read skipped.",
        StageOutcome.Failed => ReadSkipReason is { Length: > 0 } failReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Read failed — {failReason}.")
            : "Read failed.",
        _ => "Read — file IO, parse, entity extraction, timezone inference.",
    };

    /// <summary>
    /// Hover copy for the Type stage chip, reflecting the current
    /// <see cref="TypeOutcome"/>.  Skip copy names the "Read succeeded" invariant
    /// explicitly so an operator on recognized-binary input knows the load is not
    /// broken — only the classifier step was declined.
    /// </summary>
    public string TypeTooltip => TypeOutcome switch
    {
        StageOutcome.Complete => DetectedSubtype is { Length: > 0 } subtype
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Detected as {subtype} ({DetectionConfidence:P0}).")
            : "Log type detection complete.",
        StageOutcome.Active => "Asking the LLM to classify this log type…",
        StageOutcome.Skipped => TypeSkipReason is { Length: > 0 } skipReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Type detection skipped — {skipReason}. " +
                $"Read succeeded; analysis continues without subtype classification.")
            : "Log type detection skipped.",
        StageOutcome.Failed => TypeSkipReason is { Length: > 0 } failReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Type detection failed — {failReason}.")
            : "Log type detection failed.",
        _ => "Type — LLM-driven log-subtype classification.",
    };

    /// <summary>
    /// Hover copy for the AI chip, reflecting the current <see cref="AiOutcome"/>.
    /// Skip copy is the load-bearing one: AI is the optional caller — reader and
    /// analytics engine are authoritative, so an AI skip does not downgrade the
    /// rest of the load.  On full success the chip resolves to a quiet
    /// "first-pass assessment complete" string.
    /// </summary>
    public string AiTooltip => AiOutcome switch
    {
        StageOutcome.Complete => "First-pass AI assessment complete.",
        StageOutcome.Active => "LILA is analyzing the session…",
        StageOutcome.Skipped => AiSkipReason is { Length: > 0 } skipReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"AI assessment skipped — {skipReason}. " +
                $"Read and parse succeeded; the session is fully usable without AI-flagged findings.")
            : "AI assessment skipped.",
        StageOutcome.Failed => AiSkipReason is { Length: > 0 } failReason
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"AI assessment failed — {failReason}.")
            : "AI assessment failed.",
        _ => "AI — LLM first-pass assessment across all open sources.",
    };

    /// <summary>True when all three load stages completed.</summary>
    public bool IsLoadComplete =>
        ReadOutcome == StageOutcome.Complete
        && TypeOutcome == StageOutcome.Complete
        && AiOutcome == StageOutcome.Complete;

    /// <summary>True when any of the three load stages failed, or the load itself reached the failed stage.</summary>
    public bool IsLoadFailed =>
        ReadOutcome == StageOutcome.Failed
        || TypeOutcome == StageOutcome.Failed
        || AiOutcome == StageOutcome.Failed
        || Stage == LoadStage.Failed;

    /// <summary>
    /// True when the chip strip has anything to render — a stage is still
    /// active, or at least one stage resolved to a non-Complete outcome
    /// (Skipped or Failed).  Clean all-Complete load collapses the strip.
    /// </summary>
    public bool ShouldShowChipStrip =>
        IsLoadInProgress
        || ReadOutcome != StageOutcome.Complete
        || TypeOutcome != StageOutcome.Complete
        || AiOutcome != StageOutcome.Complete;

    /// <summary>True while the source is reading, detecting or analyzing.</summary>
    public bool IsLoadInProgress =>
        Stage is LoadStage.Reading or LoadStage.Detecting or LoadStage.Analyzing;

    /// <summary>
    /// Marks the Type stage as Skipped, recording a pre-classification reason.
    /// Read is bumped to Complete (it succeeded) so it does not stall in Pending
    /// or Active.
    /// </summary>
    /// <param name="reason">Why classification was skipped — surfaced in <see cref="TypeTooltip"/>.</param>
    public void MarkTypeSkipped(string reason)
    {
        // Rejecting blank reasons guarantees the tooltip's Length > 0 branch is taken, so the
        // reason text is always shown.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // A Read stage that is already Skipped or Failed is kept. The AI stage is left as it is,
        // so it can still advance later through Stage.
        if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
        {
            ReadOutcome = StageOutcome.Complete;
        }

        TypeOutcome = StageOutcome.Skipped;
        TypeSkipReason = reason;
    }

    /// <summary>
    /// Marks the AI stage as Skipped — the CLI assessment is optional and never
    /// blocks the load, so the surrounding stages are advanced as well to keep the
    /// chip strip's other two stages from stalling in Pending.
    /// </summary>
    /// <param name="reason">Why the AI assessment was skipped — surfaced in <see cref="AiTooltip"/>.</param>
    public void MarkAiSkipped(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // Same rule as in MarkTypeSkipped: only an unresolved Read is promoted, and a Skipped or
        // Failed Read is kept.
        if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
        {
            ReadOutcome = StageOutcome.Complete;
        }

        // A Type stage already Skipped or Failed, for example after MarkTypeSkipped, keeps that
        // outcome and its reason.
        if (TypeOutcome is StageOutcome.Pending or StageOutcome.Active)
        {
            TypeOutcome = StageOutcome.Complete;
        }

        AiOutcome = StageOutcome.Skipped;
        AiSkipReason = reason;
    }

    /// <summary>Which <see cref="LoadStage"/> this source is currently at.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsLoadComplete),
        nameof(IsLoadFailed),
        nameof(IsLoadInProgress),
        nameof(ShouldShowChipStrip))]
    private LoadStage _stage = LoadStage.Reading;

    /// <summary>
    /// Advances the per-stage outcomes to follow the load pipeline: entering a stage
    /// completes the earlier ones and activates its own; a failure marks the stage
    /// that was in flight as Failed.
    /// </summary>
    partial void OnStageChanged(LoadStage value)
    {
        // Every case only promotes outcomes that are still Pending or Active. An outcome already
        // set to Complete, Skipped or Failed, for example by MarkTypeSkipped or MarkAiSkipped, is
        // never overwritten by a later stage change. LoadStage.Pending and any other unlisted
        // value leave all outcomes as they are.
        switch (value)
        {
            case LoadStage.Reading:
                if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    ReadOutcome = StageOutcome.Active;
                }

                break;

            case LoadStage.Detecting:
                if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    ReadOutcome = StageOutcome.Complete;
                }

                if (TypeOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    TypeOutcome = StageOutcome.Active;
                }

                break;

            case LoadStage.Analyzing:
                // Entering Analyzing completes an unresolved Type stage even when no subtype was
                // recorded.
                if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    ReadOutcome = StageOutcome.Complete;
                }

                if (TypeOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    TypeOutcome = StageOutcome.Complete;
                }

                if (AiOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    AiOutcome = StageOutcome.Active;
                }

                break;

            // Done resolves every stage still Pending or Active to Complete, even if Detecting or
            // Analyzing was never entered. Skipped and Failed stages stay as they are, so the chip
            // strip stays visible for them.
            case LoadStage.Done:
                if (ReadOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    ReadOutcome = StageOutcome.Complete;
                }

                if (TypeOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    TypeOutcome = StageOutcome.Complete;
                }

                if (AiOutcome is StageOutcome.Pending or StageOutcome.Active)
                {
                    AiOutcome = StageOutcome.Complete;
                }

                break;

            // Only the first Active stage, in Read, Type, AI order, becomes Failed. If no stage is
            // Active, no outcome changes, but IsLoadFailed still reports true through Stage ==
            // LoadStage.Failed.
            case LoadStage.Failed:
                if (ReadOutcome == StageOutcome.Active)
                {
                    ReadOutcome = StageOutcome.Failed;
                }
                else if (TypeOutcome == StageOutcome.Active)
                {
                    TypeOutcome = StageOutcome.Failed;
                }
                else if (AiOutcome == StageOutcome.Active)
                {
                    AiOutcome = StageOutcome.Failed;
                }

                break;
        }
    }

    /// <summary>
    /// False when the source is a recognized binary-content log type the Log File
    /// text viewer cannot render, or the file is no longer on disk.  Re-evaluated by
    /// <see cref="RefreshCanOpenLogFile"/>.
    /// </summary>
    [ObservableProperty]
    private bool _canOpenLogFile = true;

    /// <summary>Why <see cref="CanOpenLogFile"/> is false; null when menu entries are enabled.</summary>
    [ObservableProperty]
    private string? _openLogFileDisabledReason;

    /// <summary>
    /// Effective timezone id of the source.  Shows a dash while loading.
    /// </summary>
    public string TimezoneDisplay { get; }

    /// <summary>Confidence indicator glyph shown next to timezone ("✓", "~", "⚠", "?").</summary>
    public string TimezoneConfidenceDisplay { get; }

    /// <summary>Tooltip text for the timezone confidence indicator.</summary>
    public string TimezoneTooltip { get; }

    /// <summary>Raw timestamp string for the first line of the file — shown before confirm button.</summary>
    [ObservableProperty]
    private string _timestampPreview = "Loading…";

    /// <summary>Tier string for the timezone confidence badge: "high", "medium", "low", "unknown".</summary>
    public string TimezoneConfidenceTier { get; }

    /// <summary>
    /// Tier string for the subtype-confidence badge border, mirroring
    /// <see cref="TimezoneConfidenceTier"/>: high ≥85%, medium 60–84%, low &lt;60%,
    /// <c>unknown</c> when detection hasn't run or has no result yet.
    /// </summary>
    public string SubtypeConfidenceTier =>
        IsDetecting || DetectedSubtype is null
            ? "unknown"
            : (DetectionConfidence >= 0.85 ? "high" : DetectionConfidence >= 0.6 ? "medium" : "low");

    /// <summary>Chip subtitle: detected subtype with confidence, or the raw format string when unknown.</summary>
    public string SubtypeStatus
    {
        get
        {
            // IsDetecting takes precedence, so a subtype already stored from an earlier run is
            // hidden while detection is running again.
            if (IsDetecting)
            {
                return "detecting…";
            }

            // P0 rounds to a whole percent, so a confidence of 0.874 shows as 87 with a percent
            // sign. A null subtype falls back to the raw Format string.
            return DetectedSubtype is null
                ? Format
                : string.Create(CultureInfo.InvariantCulture, $"{DetectedSubtype} ({DetectionConfidence:P0})");
        }
    }

    /// <summary>Synchronous UI-thread constructor for a source added before its background loading task starts.</summary>
    internal SourceDisplayItem(string filePath, string displayName)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(displayName);

        // Guid.Empty is the loading marker that ToOpenLogFileRequest turns into a null id.
        SourceId = Guid.Empty;
        FilePath = filePath;
        DisplayName = displayName;
        // With an empty Format and no subtype, SubtypeStatus shows an empty subtitle once
        // IsDetecting is false.
        Format = string.Empty;
        LineCount = 0;
        ByteLength = 0;
        TimezoneDisplay = "—";
        TimezoneConfidenceDisplay = "?";
        TimezoneConfidenceTier = "unknown";
        TimezoneTooltip = "Loading…";
        // The field initializer already sets Stage to Reading, and the generated setter ignores an
        // unchanged value, so assigning Reading directly would never run OnStageChanged. Stepping
        // through Pending first, which has no case in OnStageChanged and so changes no outcome,
        // turns the next assignment into a real change that marks ReadOutcome Active.
        Stage = LoadStage.Pending;

        // Mark as Reading so UI shows the loading spinner while the file is parsed.
        Stage = LoadStage.Reading;
    }

    /// <summary>Populated after <see cref="LogSource"/> has been parsed.</summary>
    internal SourceDisplayItem(LogSource source, bool isTemporallyDivergent = false)
    {
        SourceId = source.Id;
        FilePath = source.FilePath;
        IsTemporallyDivergent = isTemporallyDivergent;
        DisplayName = source.DisplayName;
        Format = source.Format;
        LineCount = source.LineCount;
        ByteLength = source.ByteLength;
        DetectedSubtype = source.DetectedSubtype;
        DetectionConfidence = source.DetectionConfidence;
        DetectedSubtypeDescription = source.DetectedSubtypeDescription;

        SourceTimezone tz = source.Timezone;
        TimezoneDisplay = tz.Effective.Id;
        // These three switches must map each TimezoneConfidence value in step: Certain to
        // ✓/high/High, High to ~/medium/Medium, Low to ⚠/low/Low. Any other value falls to
        // ?/unknown/Unknown.
        TimezoneConfidenceDisplay = tz.Confidence switch
        {
            TimezoneConfidence.Certain => "✓",
            TimezoneConfidence.High => "~",
            TimezoneConfidence.Low => "⚠",
            _ => "?",
        };
        TimezoneConfidenceTier = tz.Confidence switch
        {
            TimezoneConfidence.Certain => "high",
            TimezoneConfidence.High => "medium",
            TimezoneConfidence.Low => "low",
            _ => "unknown",
        };
        string confidenceLabel = tz.Confidence switch
        {
            TimezoneConfidence.Certain => "High confidence",
            TimezoneConfidence.High => "Medium confidence",
            TimezoneConfidence.Low => "Low confidence — please confirm",
            _ => "Unknown — UTC assumed",
        };
        // A null InferenceReason becomes empty, so the tooltip gets no blank line for it.
        string reason = tz.InferenceReason ?? string.Empty;
        string ambiguity = tz.IsAmbiguous ? "\nAmbiguous abbreviation — confirm before correlating" : string.Empty;
        // For a Low, ambiguous source with a recorded reason this gives three lines: "Low
        // confidence — please confirm", the reason, then the ambiguity warning. With no reason and
        // no ambiguity it is just the confidence label.
        TimezoneTooltip = $"{confidenceLabel}{(reason.Length > 0 ? "\n" + reason : string.Empty)}{ambiguity}";
        // Assigning Detecting differs from the Reading initializer, so OnStageChanged runs. It
        // marks an unresolved Read as Complete and an unresolved Type as Active. IsDetecting is
        // not touched here.
        Stage = LoadStage.Detecting;
    }

    /// <summary>Extensions of recognized binary-content log types the text viewer must not open.</summary>
    private static readonly HashSet<string> BinaryContentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".evtx",
        ".etl",
        ".pcap",
        ".pcapng",
        ".cap",
        ".pml",
        ".dmp",
        ".mdmp",
        ".hdmp",
        ".gz",
        ".bz2",
        ".zst",
        ".tgz",
        ".zip",
        ".tar",
    };
}
