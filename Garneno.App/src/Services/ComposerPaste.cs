namespace Garneno.App.Services;

/// <summary>
/// Read result from the composer paste pipeline's image probe
/// (<see cref="IClipboardImageReader"/>). Kept separate from
/// <see cref="ClipboardReadResult"/> (the copy-button text probe): paste
/// intercepts rich content BEFORE the text editor sees it, which the
/// separately wired copy button cannot do.
/// </summary>
public enum ClipboardImageStatus
{
    /// <summary>No image on the clipboard.</summary>
    NoImage,
    /// <summary>Raw encoded image bytes plus their detected clipboard format.</summary>
    Image,
    /// <summary>No image reader exists on this platform/toolkit generation;
    /// the caller continues to classic text paste.</summary>
    UnsupportedOnThisPlatform,
    /// <summary>A reader exists but could not read the clipboard gracefully
    /// (locked/stale owner, bad COM state, timeout). Never "no image".</summary>
    Failed,
}

/// <summary>What kind of item the composer takes in.</summary>
public enum ComposerIntakeKind
{
    /// <summary>
    /// Refused is a visible outcome; nothing is added to the composer for it.
    /// </summary>
    Image,
    TextArtifact,
    SessionSource,
    Refused,
}

/// <summary>The single ordered composer paste decision table, evaluated by
/// the kind-specific <c>OnComposerPasteAsync</c> handlers before the default
/// (text-file) path.</summary>
public enum ComposerPasteOutcome
{
    /// <summary>Not image content: classic text paste is retained
    /// byte-for-byte.</summary>
    PasteTextIntoComposer,
    /// <summary>Raw PNG/JPEG/GIF/WebP attachment added. The editor never
    /// receives a synthetic path or prompt sentence.</summary>
    ImageAttached,
    /// <summary>Any other image format (TIFF/BMP/DIB/SVG...) — visible
    /// refusal, no synthetic artifact.</summary>
    ImageRefused,
    /// <summary>Oversized text deliberately pasted as a file artifact; no
    /// synthetic paste sentence is injected.</summary>
    TextArtifactAttached,
    /// <summary>A reader path exists but failed — visible calm status; the
    /// paste is swallowed.</summary>
    ClipboardImageUnavailable,
}
