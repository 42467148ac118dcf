using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects database/server passwords in key-value connection strings and bare key-value
/// credentials (e.g. <c>Password=...</c>, <c>Pwd='...'</c>). The credential value is reported as
/// the credential token; surrounding quotes are handled by the masking layer.
/// </summary>
/// <remarks>
/// <c>sudo</c> log records carry a <c>PWD=</c> working-directory field that the password pattern
/// also matches. Such a field holding a standard directory is recognised by the shape of its
/// record (<c>TTY/PWD/USER/COMMAND</c>, possibly wrapped onto indented continuation lines) and
/// is not reported.
/// </remarks>
public sealed partial class ConnectionStringDetector : IDetector
{
    /// <summary>
    /// A context word anywhere on the line raises a password's confidence from 0.80 to 0.95.
    /// </summary>
    private static readonly string[] ContextWords =
    [
        "server", "data source", "host", "database", "initial catalog", "uid",
        "user id", "port", "provider", "driver", "connection", "jdbc", "odbc",
        "sslmode", "trusted_connection"
    ];

    /// <summary>Standard directories a <c>sudo</c> record may name as its working directory.</summary>
    private static readonly HashSet<string> SudoStandardDirectories = new(StringComparer.Ordinal)
    {
        "/", "/etc", "/opt", "/srv", "/tmp", "/usr", "/usr/local", "/usr/local/src",
        "/var", "/var/lib", "/var/log", "/var/tmp", "/var/www",
    };

    private const string FictionPrefix = "LvFict-";
    /// <summary>
    /// Applies after Unquote, so '"abc"' counts as 3 characters and is rejected.
    /// </summary>
    private const int MinPasswordLength = 4;

    /// <summary>
    /// The indent at the start of a line that continues a wrapped <c>sudo</c> record.
    /// </summary>
    private const string SudoLogIndent = "    ";

    /// <summary>A wrap: the line break plus its four-space indent.</summary>
    private const string SudoWrap = @"\r?\n {4}";
    /// <summary>
    /// A field value is any run without ';', '"', CR or LF, but it may continue across a wrap onto
    /// an indented line.
    /// </summary>
    private const string SudoValue = $"(?:[^;\"\\r\\n]|{SudoWrap})*";
    /// <summary>
    /// The ';' between fields may be followed by spaces or tabs and at most one wrap.
    /// </summary>
    private const string SudoSeparator = $";[ \t]*(?:{SudoWrap})?";

    public TokenType Type => TokenType.ConnectionString;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    /// <summary>True when <paramref name="value"/> looks like a real credential, not a placeholder.</summary>
    public static bool IsPlausiblePassword(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var unquoted = Unquote(value);
        if (unquoted.Length < MinPasswordLength)
        {
            return false;
        }

        if (unquoted.StartsWith(FictionPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        return !SecretHeuristics.LooksLikePlaceholder(unquoted);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        // The working-directory keys of the current sudo record are computed once per record
        // and reused for its continuation lines.
        var lineStart = 0;
        var recordStart = 0;
        // -1 means no record has been cached yet. Any real recordStart is 0 or more.
        var sudoKeysRecordStart = -1;
        var sudoKeys = new List<int>();
        while (lineStart <= content.Length)
        {
            var lineEnd = content.IndexOf('\n', lineStart);
            if (lineEnd < 0)
            {
                lineEnd = content.Length;
            }

            var line = content[lineStart..lineEnd];

            // A line indented to the four-space log column continues the current record;
            // anything else begins a new one.
            if (!line.StartsWith(SudoLogIndent, StringComparison.Ordinal))
            {
                // Indented lines keep the previous recordStart. An indented first line leaves the
                // record starting at 0.
                recordStart = lineStart;
            }

            var hasContext = SecretHeuristics.ContainsKeyword(line, ContextWords);

            foreach (Match match in PasswordAssignmentRegex().Matches(line))
            {
                var candidate = match.Groups["val"];
                if (!IsPlausiblePassword(candidate.Value))
                {
                    continue;
                }

                // This cheaper per-match test runs first, so the record scan below only happens
                // for a standard directory laid out as a sudo field.
                if (IsSudoStandardDirectory(content, lineStart + match.Index, lineStart + candidate.Index, candidate.Value))
                {
                    // The keys are computed lazily, once per record, and reused for its
                    // continuation lines.
                    if (sudoKeysRecordStart != recordStart)
                    {
                        sudoKeysRecordStart = recordStart;
                        sudoKeys = SudoWorkingDirectoryKeys(content, recordStart);
                    }

                    // Only a PWD key that the record regex also found is skipped. Sudo-like text
                    // outside a TTY/USER/COMMAND layout is still reported. BinarySearch relies on
                    // the list being in ascending order.
                    if (sudoKeys.BinarySearch(lineStart + match.Index) >= 0)
                    {
                        continue;
                    }
                }

                yield return new TokenMatch(
                    TokenType.ConnectionString,
                    candidate.Value,
                    StartIndex: lineStart + candidate.Index,
                    Length: candidate.Length,
                    Confidence: hasContext ? 0.95f : 0.80f);
            }

            lineStart = lineEnd + 1;
        }
    }

    /// <summary>
    /// True when the match is a <c>PWD=</c> field holding one of the standard directories, laid
    /// out as in a <c>sudo</c> record: the key is exactly <c>PWD</c>, the value follows it
    /// directly, the key opens a field (see <see cref="StartsAsSudoField"/>) and the value ends
    /// one (see <see cref="EndsAsSudoField"/>).
    /// </summary>
    private static bool IsSudoStandardDirectory(string content, int keyIndex, int valueIndex, string value)
    {
        // A trailing "/" is ignored.
        var folder = SudoStandardDirectories.Contains(value)
            || (value.Length > 2 && value[^1] == '/' && SudoStandardDirectories.Contains(value[..^1]));
        // "PWD=" is compared case-sensitively with nothing between key and value, so "pwd=/tmp" or
        // "PWD = /tmp" is never treated as a sudo field, even though the password regex ignores
        // case and spaces.
        return folder
            && valueIndex == keyIndex + "PWD=".Length
            && string.CompareOrdinal(content, keyIndex, "PWD=", 0, "PWD=".Length) == 0
            && StartsAsSudoField(content, keyIndex)
            && EndsAsSudoField(content, valueIndex + value.Length);
    }

    /// <summary>True when <paramref name="index"/> opens a field: after a <c>;</c> or <c>:</c>
    /// followed by a space, or by a wrap onto an indented line.</summary>
    private static bool StartsAsSudoField(string content, int index)
    {
        // Everything before the key.
        var preceding = content.AsSpan(0, index);
        if (preceding.EndsWith('\n' + SudoLogIndent, StringComparison.Ordinal))
        {
            // SudoLog's wrap: a line break followed by the log-column indent.
            preceding = preceding[..^(SudoLogIndent.Length + 1)];
            // Also accepts a CRLF wrap.
            if (preceding.EndsWith('\r'))
            {
                preceding = preceding[..^1];
            }
        }
        else if (preceding.EndsWith(' '))
        {
            // The key follows its separator on the same line.
            preceding = preceding[..^1];
        }
        else
        {
            // A key at the start of the content or after any other character does not open a
            // field.
            return false;
        }

        // For example "; PWD=/tmp" or ": PWD=/tmp" on one line, or ";" then a wrap then
        // "PWD=/tmp".
        return preceding.EndsWith(';') || preceding.EndsWith(':');
    }

    /// <summary>True when <paramref name="index"/> ends a field: at the end of the content or
    /// line, or before a <c>;</c> that follows a space or a <c>SudoLog</c> wrap.</summary>
    private static bool EndsAsSudoField(string content, int index)
    {
        // The value ends the content.
        if (index == content.Length)
        {
            return true;
        }

        var sudoWrap = SudoWrapLength(content, index);
        if (content[index] == ' ' || sudoWrap > 0)
        {
            // The ';' must come right after one space or right after the wrap. For "/tmp ;" it is
            // at index + 1; for "/tmp\r\n    ;" it is at index + 6.
            var gap = index + Math.Max(sudoWrap, 1);
            return gap < content.Length && content[gap] == ';';
        }

        // A bare CRLF line end counts the same as LF.
        if (content[index] == '\r')
        {
            index++;
        }

        // Any other following character means the value does not end a field.
        return index == content.Length || content[index] == '\n';
    }

    /// <summary>Length of the wrap at <paramref name="index"/> — a line break plus the four-space
    /// log indent — or 0 when <c>SudoLog</c> did not wrap there.</summary>
    private static int SudoWrapLength(string text, int index)
    {
        var breakLength = 0;
        // The caller has already ruled out index == Length, so text[index] is in range.
        if (text[index] == '\n')
        {
            breakLength = 1;
        }
        else if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
        {
            breakLength = 2;
        }

        // A line break without the four-space indent starts a new record and is not a wrap.
        if (breakLength <= 0 || !text.AsSpan(index + breakLength).StartsWith(SudoLogIndent, StringComparison.Ordinal))
        {
            return 0;
        }

        return breakLength + SudoLogIndent.Length;
    }

    /// <summary>
    /// Finds the <c>PWD</c> keys of the <c>sudo</c> working-directory fields in the record that
    /// starts at <paramref name="recordStart"/>. A record that also names a connection-string key
    /// yields none, so a real credential is never passed over as a sudo field.
    /// </summary>
    private static List<int> SudoWorkingDirectoryKeys(string content, int recordStart)
    {
        // The record runs through the following lines that start with the log-column indent.
        var newline = content.IndexOf('\n', recordStart);
        // newline + 1 may equal content.Length, and an empty span does not match the indent, so
        // the loop stops.
        while (newline >= 0 && content.AsSpan(newline + 1).StartsWith(SudoLogIndent, StringComparison.Ordinal))
        {
            newline = content.IndexOf('\n', newline + 1);
        }

        // The record excludes the '\n' that ends it.
        var record = content[recordStart..(newline < 0 ? content.Length : newline)];
        var found = new List<int>();
        if (HasConnectionStringKey(record))
        {
            // One connection-string key in the record leaves the list empty, so every PWD= in that
            // record is reported.
            return found;
        }

        foreach (Match match in SudoWorkingDirectoryRegex().Matches(record))
        {
            // Offsets are converted from the record back to content positions.
            found.Add(recordStart + match.Groups["key"].Index);
        }

        // Matches come in order, so the list is sorted for `BinarySearch`.
        return found;
    }

    /// <summary>
    /// True when <paramref name="record"/> holds a connection-string key other than <c>HOST</c>.
    /// </summary>
    private static bool HasConnectionStringKey(string record)
    {
        foreach (Match match in ConnectionStringKeyRegex().Matches(record))
        {
            // The comparison is ordinal, so only an all-uppercase "HOST" is exempt. "Host=" or
            // "host=" counts as a connection-string key.
            if (!string.Equals(match.Groups["key"].Value, "HOST", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static string Unquote(string value)
    {
        // Length >= 2 stops a lone quote character from counting as both the opening and the
        // closing quote.
        if (value.Length >= 2 && (IsWrapped(value, '"') || IsWrapped(value, '\'')))
        {
            return value[1..^1];
        }

        return value;
    }

    private static bool IsWrapped(string value, char quote)
        => value[0] == quote && value[^1] == quote;

    /// <summary>
    /// A password keyword followed by <c>=</c> and the credential. The value may be
    /// single- or double-quoted (optionally with spaces inside); an unquoted value contains
    /// no quote.
    /// </summary>
    [GeneratedRegex(@"\b(?:Password|Pwd)\s*=\s*(?<val>""[^""]*""|'[^']*'|[^;&""'\r\n]*[^;&\s""'])", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    private static partial Regex PasswordAssignmentRegex();

    /// <summary>
    /// The working-directory key of a <c>sudo</c> record: <c>PWD=</c> right after the
    /// <c>TTY=</c> field (optionally after <c>CHROOT=</c>), or <c>PWD=</c> followed by
    /// <c>USER=</c> and any <c>GROUP</c>/<c>TSID</c>/<c>ENV</c> fields up to <c>COMMAND=</c>.
    /// Field values may continue on a wrapped line indented by four spaces.
    /// </summary>
    [GeneratedRegex(
        "\\bTTY=" + SudoValue + SudoSeparator + "(?:CHROOT=" + SudoValue + SudoSeparator + ")?(?<key>PWD)="                    // the stable triple opens the line
        + "|\\b(?<key>PWD)=" + SudoValue + SudoSeparator + "USER=" + SudoValue + SudoSeparator                                  // after USER, verification fields only, to COMMAND=
        + "(?:(?:GROUP|TSID|ENV)=" + SudoValue + SudoSeparator + ")*COMMAND=",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex SudoWorkingDirectoryRegex();

    /// <summary>A connection-string key at a key boundary: the start of the text, or after a
    /// <c>;</c> or a quote, optionally followed by whitespace.</summary>
    [GeneratedRegex(@"(?:^|[;""'])[ \t\r\n]*(?<key>Server|Data[ \t]*Source|Database|Initial[ \t]+Catalog|User[ \t]*Id|Uid|Host|Port|Provider|Driver|DSN)[ \t]*=", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    private static partial Regex ConnectionStringKeyRegex();
}
