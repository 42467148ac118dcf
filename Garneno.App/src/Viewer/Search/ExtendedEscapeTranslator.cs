/*
 * Turns backslash escapes in a search pattern into the characters they stand for, scanning left to
 * right into a StringBuilder. Named escapes use two characters. Numeric escapes go through
 * AppendNumeric, which reads a fixed number of digits with TryParseFixed and returns the next scan
 * index. A malformed numeric escape copies only its backslash.
 */
using System.Text;

namespace Garneno.App.Viewer.Search;

/// <summary>
/// Decodes backslash escapes in a search pattern for the extended-escape mode.
/// </summary>
internal static class ExtendedEscapeTranslator
{
    /// <summary>
    /// Expands backslash escapes (\n, \r, \t, \0, \\, \bNNNNNNNN, \dNNN, \oNNN, \xHH and
    /// \uHHHH). Unknown or malformed escapes keep their backslash.
    /// </summary>
    public static string TranslateExtended(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // A pattern with no backslash is returned as is, with no builder allocated.
        if (!pattern.Contains('\\', StringComparison.Ordinal))
        {
            return pattern;
        }

        StringBuilder sb = new(pattern.Length);
        int i = 0;
        while (i < pattern.Length)
        {
            char c = pattern[i];
            // A backslash as the last character has nothing to escape, so it is copied literally.
            if (c != '\\' || i + 1 >= pattern.Length)
            {
                sb.Append(c);
                i++;
                continue;
            }

            switch (pattern[i + 1])
            {
                case 'n':
                    sb.Append('\n');
                    i += 2;
                    break;
                case 'r':
                    sb.Append('\r');
                    i += 2;
                    break;
                case 't':
                    sb.Append('\t');
                    i += 2;
                    break;
                case '0':
                    sb.Append('\0');
                    i += 2;
                    break;
                case '\\':
                    sb.Append('\\');
                    i += 2;
                    break;
                case 'b': // binary \bNNNNNNNN, capped at the 8-bit range
                    i = AppendNumeric(sb, pattern, i, digitCount: 8, fromBase: 2);
                    break;
                case 'd':
                    i = AppendNumeric(sb, pattern, i, digitCount: 3, fromBase: 10);
                    break;
                case 'o':
                    i = AppendNumeric(sb, pattern, i, digitCount: 3, fromBase: 8);
                    break;
                case 'x':
                    i = AppendNumeric(sb, pattern, i, digitCount: 2, fromBase: 16);
                    break;
                case 'u':
                    i = AppendNumeric(sb, pattern, i, digitCount: 4, fromBase: 16, maxValue: 0xFFFF);
                    break;
                default:
                    // Unknown escape: keep the backslash.
                    sb.Append(c);
                    i++;
                    break;
            }
        }
        return sb.ToString();
    }

    private static int AppendNumeric(StringBuilder sb, string pattern, int start, int digitCount, int fromBase, int maxValue = 0xFF)
    {
        // The digits start after the backslash and its letter, and exactly digitCount of them are
        // required.
        int digits = start + 2;
        if (digits + digitCount > pattern.Length
            || !TryParseFixed(pattern.AsSpan(digits, digitCount), fromBase, out int value)
            || value > maxValue)
        {
            // Only the backslash is emitted, and start + 1 is returned, so the letter and digits
            // are copied as plain text on later iterations; for example, "\xG1" stays unchanged.
            sb.Append(pattern[start]);
            return start + 1;
        }

        sb.Append((char)value);
        return digits + digitCount;
    }

    private static bool TryParseFixed(ReadOnlySpan<char> digits, int fromBase, out int value)
    {
        value = 0;
        foreach (char ch in digits)
        {
            int d = ch is >= '0' and <= '9' ? ch - '0'
                : ch is >= 'a' and <= 'f' ? ch - 'a' + 10
                : ch is >= 'A' and <= 'F' ? ch - 'A' + 10
                : -1;
            // Letters count as digits only when their value fits the base, so 'a' to 'f' are valid
            // only in hex, and '8' and '9' fail in octal.
            if (d < 0 || d >= fromBase)
            {
                return false;
            }
            // Digits accumulate most significant first; for example, "41" in base 16 gives 4*16+1
            // = 65.
            value = (value * fromBase) + d;
        }
        return true;
    }
}
