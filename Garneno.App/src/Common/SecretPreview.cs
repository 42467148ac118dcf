namespace Garneno.App.Common;

/// <summary>
/// Masking for secret previews — no healthy
/// secret path buffers the full secret into a widget value. Rules: previewable secrets
/// (≥ 16 chars after trim) render as a structure-preserving prefix + fixed ellipsis + last-4
/// suffix — the prefix keeps the head before the last key separator within the first 12 chars,
/// else the first four chars — so the preview is never the full secret, never
/// fixed-width padding. Risk-driven floor: a preview must leave at least 8 middle chars hidden,
/// otherwise the prefix shrinks to four then the string degrades to <see cref="TooShortNotice"/>.
/// </summary>
public static class SecretPreview
{
    /// <summary>Notice rendered in place of a preview the rules degrade.</summary>
    public const string TooShortNotice = "(too short to preview)";

    private const int MinPreviewableLength = 16;
    private const int MinHiddenMiddle = 8;
    private const int MaxPrefixLength = 12;
    private const int SuffixLength = 4;
    private const int FallbackPrefixLength = 4;

    /// <summary>The masked preview for a secret, or <see cref="string.Empty"/> when there is none.</summary>
    public static string Format(string? secret)
    {
        // Trimmed first, so surrounding whitespace counts toward neither length nor prefix.
        secret = secret?.Trim();
        if (string.IsNullOrEmpty(secret))
        {
            return string.Empty;
        }
        if (secret.Length < MinPreviewableLength)
        {
            return TooShortNotice;
        }

        // Head before the last key separator inside MaxPrefixLength; else the structure-blind
        // four-char head.
        int separator = secret.LastIndexOf('-', MaxPrefixLength);
        // A separator at index 0 falls back to the four-char head; only '-' counts as a separator.
        // "sk-proj-abcdefghijXYZ1" (22 chars) gives prefix "sk-proj" and hides 11 chars.
        string prefix = separator > 0 ? secret[..separator] : secret[..FallbackPrefixLength];
        // With 16 chars the four-char head hides exactly 8, so every previewable length reaches
        // the return with the fallback prefix.
        if (HiddenMiddle(secret.Length, prefix.Length) < MinHiddenMiddle)
        {
            // Tightening: the separator prefix would leave fewer than 8 hidden chars.
            prefix = secret[..FallbackPrefixLength];
            if (HiddenMiddle(secret.Length, prefix.Length) < MinHiddenMiddle)
            {
                return TooShortNotice;
            }
        }

        // Single ellipsis character, so the preview length reveals nothing about the hidden
        // middle.
        return prefix + "…" + secret[^SuffixLength..];
    }

    private static int HiddenMiddle(int secretLength, int prefixLength) => secretLength - prefixLength - SuffixLength;
}
