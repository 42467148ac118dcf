using System.Text;

namespace Garneno.Export;

/// <summary>
/// Removes C0 control chars that are invalid inside XML 1.0 (everything below
/// U+0020 except TAB, LF and CR) so DOCX/PPTX and friends never emit an
/// unparseable part when an analyst's message contains stray NUL / SOH
/// characters.
/// </summary>
internal static class ControlCharScrub
{
    public static string Strip(string value)
    {
        var firstInvalid = IndexOfInvalid(value);
        if (firstInvalid < 0)
        {
            // Returns the same instance when nothing needs removing.
            return value;
        }

        // At least the character at firstInvalid is dropped, so the result is at most one shorter.
        var builder = new StringBuilder(value.Length - 1);
        builder.Append(value, 0, firstInvalid);
        // The prefix before firstInvalid is already copied, and that character is known invalid,
        // so scanning resumes after it.
        for (var index = firstInvalid + 1; index < value.Length; index++)
        {
            var c = value[index];
            if (!IsInvalid(c))
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    private static int IndexOfInvalid(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (IsInvalid(value[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static bool IsInvalid(char c)
    {
        return c < 0x20 && c is not ('\t' or '\n' or '\r');
    }
}
