using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Llm;
using Garneno.Llm.Attachments;
using Garneno.Llm.Pricing;

namespace Garneno.App.ViewModels;

/// <summary>
/// One uploaded file waiting in the chat composer, surfaced as a chip above
/// the message box before it is sent (the pre-send preview). The
/// chip shows the file's name, type and size plus a remove control. An
/// image chip additionally carries the actual decoded bytes — the
/// <c>preview</c> handoff's square thumbnail (a deliberate choice over the
/// mockup's giant miniature screenshot of the whole image) — its
/// declared pixel dimensions, its estimated visual-token cost (via the
/// <see cref="IImageAttachmentNormaliser"/>), and the standing
/// privacy-boundary notice: images are not asset-scanned (Argus), not
/// redacted by PII masking, and not dump-correlated (Veeam).
/// </summary>
public sealed partial class PendingAttachmentItem : ObservableObject
{
    /// <summary>
    /// The standing notice a small secondary line under an image-chip
    /// preview — spec §2.4.5, point 1. Raised verbatim because the
    /// GA-readiness review found the chat surface asserting "Images never
    /// leave the device" right beside a "Redact image" control (the
    /// contradiction the GA-readiness review surfaced: "the UI also says "Images never leave the device" while exposing "Redact image" affordances").
    /// Images ARE local-vision-model eligible (they flow to a selected local vision
    /// model when one is picked — remote is never auto-selected and never
    /// substituted), so the honest claim is that they cannot be tokenized
    /// (the masking boundary — the PII masker is text-only) and that
    /// anything visible in an image is visible to the model.
    /// </summary>
    public const string ImageBoundaryNotice =
        "Images can't be tokenized — anything visible here is visible to the model.";

    /// <summary>
    /// Invoked with this chip on remove. It is never null after construction.
    /// </summary>
    private readonly Action<PendingAttachmentItem> _onRemove;
    /// <summary>
    /// Null means no redact modal is wired; CanRedact then stays false.
    /// </summary>
    private readonly Func<PendingAttachmentItem, Task>? _onRedact;

    /// <summary>The original unredacted bytes — a redact pass is always
    /// cumulative from THESE so an earlier area's box is never burned in (and so
    /// lost). <see cref="ReadOnlyMemory{T}.IsEmpty"/> for a text attachment or a
    /// legacy row built without them.</summary>
    internal ReadOnlyMemory<byte> OriginalBytes { get; }

    /// <summary>The original media type (a lossy re-encode would otherwise launder
    /// it to JPEG). Meaningful only alongside <see cref="OriginalBytes"/>.</summary>
    internal string OriginalMediaType { get; }

    /// <summary>The attachment about to be sent. Replaced (with the re-encoded,
    /// black-boxed copy) when a redact commits — the <i>committed</i>, not the
    /// original, bytes are what this chip, its estimate and the eventual wire all
    /// carry.</summary>
    public ChatAttachment Attachment { get; private set; }

    /// <summary>The rate table for the per-turn cost estimate. Only an image
    /// chip reads it, so it is optional — a text chip has no visual-token cost
    /// and never resolves a rate.</summary>
    internal IModelPricingResolver? Pricing { get; }

    /// <summary>The selected model's catalogue id. Named for symmetry with the
    /// other prices in this app — and because the pricing seam resolves on the
    /// WIRE id (<c>ModelIdConventions.ToWireId</c>). Only an image chip
    /// reads it.</summary>
    internal string? ModelId { get; }

    /// <summary>The file name shown on the chip.</summary>
    public string FileName => Attachment.FileName;

    /// <summary>A small per-kind glyph for the chip.</summary>
    public string KindGlyph => Attachment.Kind switch
    {
        AttachmentKind.Text => "📄",
        AttachmentKind.Image => "🖼",
        AttachmentKind.Pdf => "📕",
        _ => "📎",
    };

    /// <summary>The human-readable size, e.g. <c>12 KB</c>.</summary>
    public string SizeDisplay => FormatBytes(Attachment.SizeBytes);

    /// <summary>
    /// Whether this chip is an image — drives the chip's larger rendering
    /// (a <c>preview</c> <c>card--attach.card--attach--image</c>, a ~40 px
    /// square thumbnail, not the text chip's icon box).
    /// </summary>
    public bool IsImage => Attachment.Kind == AttachmentKind.Image;

    /// <summary>
    /// This chip's decoded image bytes — the preview thumbnail's source. Null
    /// for every non-image chip (a text file or a PDF has no thumbnail; the
    /// image chip's preview <c>DataTemplate</c> binds only inside
    /// <see cref="IsImage"/>, so the generic row's template never reads
    /// this).
    /// </summary>
    public ReadOnlyMemory<byte>? PreviewBytes => IsImage ? Attachment.Bytes : null;

    /// <summary>
    /// The decoded pixel dimensions, e.g. <c>1920 × 1080</c> — the hardened
    /// normaliser's authoritative figures. <see cref="string.Empty"/> for
    /// every non-image chip.
    /// </summary>
    public string DimensionsDisplay => IsImage
        ? string.Create(CultureInfo.InvariantCulture, $"{Attachment.PixelWidth} × {Attachment.PixelHeight}")
        : string.Empty;

    /// <summary>
    /// The estimated visual-token cost, formatted — the resized dimensions that
    /// produced it are shown separately. <see cref="string.Empty"/> for every
    /// non-image chip.
    /// </summary>
    public string VisualTokensDisplay => IsImage
        ? string.Create(CultureInfo.InvariantCulture, $"{Attachment.VisualTokens:N0} visual tokens")
        : string.Empty;

    /// <summary>How many areas are already blacked out on this image (0 ⇒ none yet) — drives the
    /// chip's indicator and the modal's starting state.</summary>
    public int RedactionCount => Attachment.RedactionCount;

    /// <summary>Whether any area is already redacted.</summary>
    public bool HasRedactions => RedactionCount > 0;

    /// <summary>The chip's redaction indicator — empty when none (the chip is quiet by default).</summary>
    public string RedactionDisplay => RedactionCount switch
    {
        0 => string.Empty,
        1 => "1 area redacted",
        _ => string.Create(CultureInfo.InvariantCulture, $"{RedactionCount} areas redacted"),
    };

    /// <summary>
    /// The honest estimated input spend for this image turn — the
    /// per-tokenizer rule: resolve the selected model's rate via the SAME
    /// <see cref="IModelPricingResolver"/> the rest of this chat uses,
    /// multiply by the estimated visual-token cost, and express it with the
    /// leading <c>≈</c> marker (an estimate, not a quote). An unknown price
    /// degrades to an honest "rate unavailable" — never a fabricated figure.
    /// </summary>
    public string SpendDisplay
    {
        get
        {
            // The image check comes first, so a text or PDF chip never touches Pricing or ModelId,
            // and both may stay null for those chips.
            if (!IsImage)
            {
                return string.Empty;
            }

            // Rates are resolved again on every read of this getter, with no caching, so each
            // raise of SpendDisplay re-queries the resolver.
            var rates = ResolveRates();
            if (rates is null)
            {
                return "cost estimate unavailable";
            }

            // Denominated in USD at 2dp; anything below a cent is shown as a
            // floor rather than rounded away to zero.
            var usd = Attachment.VisualTokens / 1e6m * rates.InputUsdPer1M;
            // Worked example: 1,500 visual tokens at a $3.00 per-1M input rate gives 0.0045, shown
            // as "≈ <$0.01 per turn"; 10,000 tokens at the same rate gives 0.03, shown as "≈ $0.03
            // per turn". The token count is divided as decimal, so no integer truncation happens
            // before the rate is applied.
            return usd < 0.01m
                ? "≈ <$0.01 per turn"
                : string.Create(CultureInfo.InvariantCulture, $"≈ ${usd:F2} per turn");
        }
    }

    /// <summary>
    /// The standing secondary line under an image chip's preview (on the
    /// <c>card--attach--image</c> note — spec §2.4.5, point 1). For an image
    /// chip this is <see cref="ImageBoundaryNotice"/>, whose claim matches
    /// the chat surface's <c>composer__boundary</c>'s: the model
    /// <i>sees</i> an image (they are local-vision-model eligible — this is a
    /// behaviour change from the earlier text-only turn), but images are
    /// neither asset-scanned nor redaction-maskable nor dump-correlated.
    /// <see cref="string.Empty"/> for every non-image chip.
    /// </summary>
    public string BoundaryNotice => IsImage ? ImageBoundaryNotice : string.Empty;

    /// <summary>Whether this chip's redact affordance may execute: an IMAGE chip
    /// (the only chip that has a preview to black out) whose redact callback is
    /// wired. Disabled while the modal is unwired.</summary>
    public bool CanRedact => IsImage && _onRedact is not null;

    /// <summary>Builds a chip for one attachment (a text file, an image or a
    /// PDF). <paramref name="onRemove"/> is invoked (with this chip) when its
    /// remove button is clicked.</summary>
    public PendingAttachmentItem(ChatAttachment attachment, Action<PendingAttachmentItem> onRemove)
        : this(attachment, onRemove, onRedact: null, originalBytes: default, originalMediaType: null, pricing: null, modelId: null)
    {
    }

    /// <summary>The areas the user drew (normalised 0–1) against the preview image — held
    /// apart from the committed <see cref="Attachment"/>'s burned-in bytes so the chip reads the
    /// single indicator carrier (spec §5.3). Empty for every non-image chip and for one with no
    /// areas yet.</summary>
    internal IReadOnlyList<RedactionRectangle> Redactions { get; private set; } = Array.Empty<RedactionRectangle>();

    /// <summary>Builds an IMAGE chip that can later be redacted. <paramref name="originalBytes"/> +
    /// <paramref name="originalMediaType"/> (the pristine image) are retained so
    /// <see cref="ReplaceAttachment"/> re-encodes CUMULATIVELY — every area already blacked out stays
    /// black, and an earlier area is never lost to a re-crop.</summary>
    public PendingAttachmentItem(
        ChatAttachment attachment,
        Action<PendingAttachmentItem> onRemove,
        Func<PendingAttachmentItem, Task>? onRedact,
        ReadOnlyMemory<byte> originalBytes,
        string? originalMediaType,
        IModelPricingResolver? pricing,
        string? modelId)
    {
        // Only the attachment and the remove callback are required. Redact, pricing and model id
        // may each be null, which disables redaction or the cost estimate.
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentNullException.ThrowIfNull(onRemove);

        Attachment = attachment;
        _onRemove = onRemove;
        _onRedact = onRedact;
        // The default here is an empty memory, meaning no pristine copy was kept for this chip.
        OriginalBytes = originalBytes;
        // When no original media type is given, the attachment's own media type is used instead.
        OriginalMediaType = originalMediaType ?? attachment.MediaType;
        Pricing = pricing;
        ModelId = modelId;
    }

    /// <summary>
    /// Commits a redact pass: swaps in the freshly re-encoded attachment (which
    /// carries the burned-in areas and the updated <c>RedactionCount</c>) and the
    /// cumulative area list, then raises every bound value so the chip swaps to
    /// the preview, its estimate and indicator all together. Called by the
    /// composer's redact callback once the modal applies.
    /// </summary>
    public void ReplaceAttachment(ChatAttachment prepared, IReadOnlyList<RedactionRectangle> redactions)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(redactions);
        // Both fields are assigned before any notification, so a handler reacting to any change
        // already sees the new attachment and its matching area list together.
        Attachment = prepared;
        Redactions = redactions;

        // Every property derived from Attachment is computed, not stored, so bindings only refresh
        // if it is named here. A new Attachment-derived property needs its own line, or the chip
        // keeps showing the old value after a redact.
        OnPropertyChanged(nameof(Attachment));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(SizeDisplay));
        OnPropertyChanged(nameof(PreviewBytes));
        OnPropertyChanged(nameof(DimensionsDisplay));
        OnPropertyChanged(nameof(VisualTokensDisplay));
        OnPropertyChanged(nameof(RedactionCount));
        OnPropertyChanged(nameof(HasRedactions));
        OnPropertyChanged(nameof(RedactionDisplay));
        OnPropertyChanged(nameof(SpendDisplay));
    }

    /// <summary>Removes this attachment from the pending chip list (the chip's
    /// remove button).</summary>
    [RelayCommand]
    private void Remove() => _onRemove(this);

    /// <summary>Opens the redact modal for this image (disabled unless
    /// <see cref="CanRedact"/>). The callback owns the modal, the re-encode and
    /// the CUMULATIVE replacement; awaited to completion so an exception surfaces
    /// rather than going unobserved by the fire-and-forget button binding.</summary>
    [RelayCommand(CanExecute = nameof(CanRedact))]
    private async Task RedactAsync()
    {
        // CanExecute already greys out the button, but the command can still be invoked directly,
        // so a missing callback turns the call into a no-op.
        if (_onRedact is not null)
        {
            await _onRedact(this);
        }
    }

    private ModelRates? ResolveRates()
    {
        // A blank or whitespace-only id counts as no model selected and is never passed to
        // ToWireId or the resolver.
        if (Pricing is null || string.IsNullOrWhiteSpace(ModelId))
        {
            return null;
        }

        try
        {
            // The resolver is keyed on the wire id, so the catalogue id is converted first. Only
            // ArgumentException is caught; any other exception from the resolver escapes through
            // the SpendDisplay getter.
            return Pricing.Resolve(ModelIdConventions.ToWireId(ModelId));
        }
        catch (ArgumentException)
        {
            // An unrecognised model degrades to "rate unavailable", never a
            // fabricated figure.
            return null;
        }
    }

    /// <summary>
    /// Binary units: 1,048,576 becomes "1.0 MB", 1,536 becomes "1.5 KB", and 1,023 stays "1023 B".
    /// Invariant culture keeps the decimal point a dot whatever the UI locale. A zero or negative
    /// count falls through to the plain B form.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):F1} MB");
        }

        if (bytes >= 1024)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:F1} KB");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
    }
}
