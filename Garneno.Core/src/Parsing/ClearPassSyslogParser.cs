namespace Garneno.Core.Parsing
{
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Garneno.Core.Compression;
    using Garneno.Core.EncodingDetection;
    using Garneno.Core.Models;

    /// <summary>
    /// Parses ClearPass Policy Manager syslog output in CEF (the default) or LEEF format
    /// into <see cref="ClearPassRecord"/> bodies. The header's pipe-delimited fields and
    /// the extension's delimited pairs are both handled here.
    /// </summary>
    /// <remarks>
    /// Sender wrappers may prepend a syslog header before the <c>CEF:</c> or <c>LEEF:</c>
    /// marker. <see cref="FindMarker"/> locates the marker case-sensitively and only accepts
    /// it when the ClearPass vendor/product header follows.
    ///
    /// Pipe-delimited header fields escape a literal pipe as <c>\|</c>. Extension values
    /// escape <c>\=</c>, <c>\\</c> and <c>\|</c>. LEEF uses a tab delimiter by default, or a
    /// custom delimiter declared either as a single character or as <c>0xNN</c>, followed by
    /// a pipe.
    /// </remarks>
    public sealed class ClearPassSyslogParser : ILogParser
    {
        private const string CefMarker = "CEF:";
        private const string LeefMarker = "LEEF:";

        // ClearPass's own fixed device-vendor and product header fields.
        private const string VendorProductHeader = "|Aruba Networks|ClearPass|";

        /// <inheritdoc />
        public string FormatToken => "clearpass-syslog";

        /// <inheritdoc />
        public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            return ParseAsyncCore(path, sourceId, cancellationToken);
        }

        /// <summary>
        /// Parses a single log line. Returns <see langword="null"/> when the line is not a
        /// recognizable ClearPass syslog record (no CEF/LEEF marker followed by
        /// the ClearPass header). Exposed statically so tests cover the parsing logic directly
        /// without any file I/O.
        /// </summary>
        public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                return null;
            }

            var located = FindMarker(rawLine);
            if (located is not var (markerStart, isLeef))
            {
                return null;
            }

            // Includes the marker itself ("CEF:0|...", "LEEF:1.0|...") so the header's
            // named fields line up with a uniform 0-based positional split below,
            // regardless of whether a syslog header preceded it or not.
            string body = rawLine[markerStart..];
            return isLeef ? ParseLeef(sourceId, lineNumber, body) : ParseCef(sourceId, lineNumber, body);
        }

        private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
            string path,
            Guid sourceId,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Encoding encoding = EncodingDetector.DetectEncoding(path);

            long lineNumber = 0;
            await foreach (string rawLine in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
            {
                lineNumber++;
                var parsed = ParseOne(sourceId, lineNumber, rawLine);
                if (parsed is not null)
                {
                    yield return parsed;
                }

                await Task.Yield();
            }
        }

        /// <summary>
        /// Finds the CEF or LEEF marker that starts the log's own standardized header.
        /// A marker only counts when the ClearPass vendor/product header follows it, so
        /// marker-like text elsewhere on the line is skipped.
        /// </summary>
        private static (int Start, bool IsLeef)? FindMarker(string line)
            => FindAnchoredMarker(line, CefMarker, isLeef: false)
            ?? FindAnchoredMarker(line, LeefMarker, isLeef: true);

        private static (int StartIndex, bool IsLeef)? FindAnchoredMarker(string line, string marker, bool isLeef)
        {
            int searchFrom = 0;
            // Each pass resumes just past the previous marker, so the loop always advances and
            // ends once IndexOf returns -1.
            while ((searchFrom = line.IndexOf(marker, searchFrom, StringComparison.Ordinal)) >= 0)
            {
                int afterMarker = searchFrom + marker.Length;
                int vpStart = line.IndexOf(VendorProductHeader, afterMarker, StringComparison.Ordinal);

                // Both checks are required: requiring the vendor/product header to follow
                // directly ensures this marker occurrence belongs to a ClearPass record
                // specifically, not some other syslog source with its own CEF: marker
                // somewhere later on the line. The "no additional pipe between the marker
                // and the vendor/product header" check further restricts the gap to a
                // single CEF version number's worth of header (e.g. "CEF:0"); a pipe
                // appearing in between means this occurrence isn't ClearPass's own directly
                // embedded header, and the search continues past it rather than stopping.
                if (vpStart > afterMarker && !line.AsSpan(afterMarker, vpStart - afterMarker).Contains('|'))
                {
                    return (searchFrom, isLeef);
                }

                searchFrom = afterMarker;
            }

            return null;
        }

        private static LogLine? ParseCef(Guid sourceId, long lineNumber, string body)
        {
            string[] header = SplitHeaderPipes(body[CefMarker.Length..], maxParts: 8);
            if (header.Length < 7)
            {
                return null;
            }

            string eventName = header[5].Trim();
            // NumberStyles.None rejects signs and whitespace inside the digits, so "-1" or "+5"
            // gives no header severity.
            int? cefSeverity = int.TryParse(header[6].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : null;

            string extension = header.Length >= 8 ? header[7] : string.Empty;

            // ClearPass CEF usually uses space-delimited extensions, but some lines carry
            // tab-delimited pairs instead, so this checks per line.
            List<KeyValuePair<string, string>> pairs = extension.Contains('\t')
                ? ParseDelimitedExtensions(extension, '\t')
                : ParseSpaceExtensions(extension);

            return Emit(sourceId, lineNumber, eventName, cefSeverity, pairs);
        }

        private static LogLine? ParseLeef(Guid sourceId, long lineNumber, string body)
        {
            string[] header = SplitHeaderPipes(body[LeefMarker.Length..], maxParts: 6);
            if (header.Length < 6)
            {
                return null;
            }

            string eventName = header[4].Trim();
            string rest = header[5];

            char delimiter = '\t';
            // A single non-alphanumeric character followed by a pipe declares a custom delimiter;
            // a letter or digit there is taken as the start of the first key instead.
            if (rest.Length >= 2 && rest[1] == '|' && !char.IsAsciiLetterOrDigit(rest[0]))
            {
                delimiter = rest[0];
                rest = rest[2..];
            }
            else if (rest.Length >= 5 && rest.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && rest[4] == '|'
                && int.TryParse(rest.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
            {
                // A custom delimiter may also be declared as a 0xNN hex code (for example
                // 0x09|), since LEEF 1.0 supports control-character delimiters too.
                delimiter = (char)code;
                // Five characters are dropped: "0x", two hex digits and the pipe, e.g.
                // "0x09|src=..." leaves "src=...".
                rest = rest[5..];
            }

            // When the declared delimiter never appears, the pairs fall back to space separation
            // rather than yielding one giant token.
            List<KeyValuePair<string, string>> pairs = rest.Contains(delimiter)
                ? ParseDelimitedExtensions(rest, delimiter)
                : ParseSpaceExtensions(rest);

            return Emit(sourceId, lineNumber, eventName, cefSeverity: null, pairs);
        }

        private static LogLine? Emit(Guid sourceId, long lineNumber, string eventName, int? cefSeverity, List<KeyValuePair<string, string>> pairs)
        {
            string? username = null;
            string? clientMac = null;
            string? nasIp = null;
            string? service = null;
            string? ssid = null;
            string? roles = null;
            string? enforcementProfiles = null;
            string? postureStatus = null;
            string? rawLoginStatus = null;
            int? errorCode = null;
            string? hostname = null;
            string? requestTimestampRaw = null;
            string? deviceTimeRaw = null;
            string? bareTimestampRaw = null;

            foreach ((string key, string value) in pairs)
            {
                // Empty values are skipped so a blank field never blocks a later non-empty alias
                // of the same field via ??=.
                if (value.Length == 0)
                {
                    continue;
                }

                switch (key)
                {
                    case "Auth.Username" or "Acct.Username" or "duser" or "suser" or "usrName":
                        // The first non-empty alias wins; a later key for the same field never
                        // overwrites it.
                        username ??= value;
                        break;

                    case "Auth.Host-MAC-Address" or "Auth.Client-Mac-Address" or "Acct.Calling-Station-Id":
                        clientMac ??= value;
                        break;

                    case "Auth.NAS-IP-Address" or "Acct.NAS-IP-Address" or "Auth.NAD-IP-Address":
                        nasIp ??= value;
                        break;

                    case "Auth.Service" or "Acct.Service-Name":
                        service ??= value;
                        break;

                    case "Auth.SSID":
                        ssid ??= value;
                        break;

                    case "Auth.Roles":
                        roles ??= value;
                        break;

                    case "Auth.Enforcement-Profiles":
                        enforcementProfiles ??= value;
                        break;

                    case "Auth.Posture-Status" or "Auth.Posture":
                        postureStatus ??= value;
                        break;

                    case "Auth.Login-Status":
                        // Usually textual ("Allow"/"Reject"), but some logs carry a numeric
                        // code here instead; only treated as a code when it actually parses
                        // as one, so a textual value is never misread as an error code.
                        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int loginStatusCode))
                        {
                            // A numeric login status only fills the code if Auth.Error-Code has
                            // not set it yet.
                            errorCode ??= loginStatusCode;
                        }
                        else
                        {
                            rawLoginStatus ??= value;
                        }
                        break;

                    case "Auth.Error-Code":
                        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedCode))
                        {
                            // Unlike the other fields this assigns unconditionally, so an explicit
                            // Auth.Error-Code overrides a numeric Login-Status seen earlier.
                            errorCode = parsedCode;
                        }
                        break;

                    case "dvchost":
                        hostname ??= value;
                        break;

                    case "Auth.Request-Timestamp":
                        requestTimestampRaw ??= value;
                        break;

                    case "devTime" or "rt":
                        deviceTimeRaw ??= value;
                        break;

                    case "timestamp":
                        bareTimestampRaw ??= value;
                        break;
                }
            }

            var record = new ClearPassRecord(
                Hostname: hostname,
                Event: eventName.Length > 0 ? eventName : null,
                Username: username,
                ClientMac: clientMac,
                NasIp: nasIp,
                Service: service,
                Ssid: ssid,
                Roles: roles,
                EnforcementProfiles: enforcementProfiles,
                PostureStatus: postureStatus,
                RawLoginStatus: rawLoginStatus,
                ErrorCode: errorCode);

            // Auth.Request-Timestamp is preferred, then devTime/rt, then timestamp; a
            // candidate that does not parse falls through to the next field rather than
            // discarding an event that simply lacks the most preferred one.
            (DateTimeOffset? eventTimeUtc, string rawTimeToken) =
                ParseTimestampTrustOrder(requestTimestampRaw, deviceTimeRaw, bareTimestampRaw);

            // Textual login status outranks the numeric code, which outranks the CEF header
            // severity; LEEF passes no header severity, so it only gets the first two.
            Severity? severity = ClearPassSchema.MapLoginStatusSeverity(rawLoginStatus)
                ?? (errorCode is int code ? ClearPassSchema.MapErrorCodeSeverity(code) : null)
                ?? (cefSeverity is int levelSeverity ? ClearPassSchema.MapCefSeverity(levelSeverity) : null);

            return new LogLine(
                Ref: new LineRef(sourceId, lineNumber),
                Text: ClearPassSchema.ComposeText(record),
                TimestampUtc: eventTimeUtc,
                TimestampRaw: rawTimeToken,
                Severity: severity,
                TemplateId: null);
        }

        private static (DateTimeOffset? EventTime, string RawToken) ParseTimestampTrustOrder(
            params string?[] candidates)
        {
            string? fallbackRaw = null;
            foreach (string? raw in candidates)
            {
                if (raw is null)
                {
                    continue;
                }

                (DateTimeOffset? ts, string token) = ClearPassSchema.ParseTimestamp(raw);
                if (ts is not null)
                {
                    return (ts, token);
                }

                // Keep the first non-missing token as a display fallback, but continue
                // trying every other candidate for a real time.
                fallbackRaw ??= token;
            }

            // With no non-null candidate the token is null despite the non-nullable type; callers
            // receive null in that case.
            return (null, fallbackRaw!);
        }

        /// <summary>
        /// Splits the fixed-arity pipe-delimited CEF/LEEF header fields, honoring the
        /// header escape <c>\|</c> for a literal pipe. Everything after
        /// <paramref name="maxParts"/>-minus-one pipes stays in the last part unsplit;
        /// its own escape rules are handled by the extension parsers below.
        /// </summary>
        private static string[] SplitHeaderPipes(string text, int maxParts)
        {
            var parts = new List<string>(maxParts);
            var current = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Only "\|" is unescaped here; other backslashes pass through untouched for the
                // extension parsers to handle.
                if (ch == '\\' && i + 1 < text.Length && text[i + 1] == '|')
                {
                    current.Append('|');
                    i++;
                }
                else if (ch == '|' && parts.Count < maxParts - 1)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            parts.Add(current.ToString());
            return [.. parts];
        }

        /// <summary>
        /// Parses ClearPass's own space-delimited extension convention: a raw space only
        /// separates one "key=value" pair from the next when the token that would start the
        /// next pair actually contains an '=' itself; any token without a key is appended,
        /// after a single space, to the previous pair's value, so a value that itself
        /// contains spaces stays in one piece.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseSpaceExtensions(string extension)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            string? pendingKey = null;
            var pendingValue = new StringBuilder();

            foreach (string token in extension.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int eqIndex = IndexOfUnescapedEquals(token);
                // eqIndex 0 (a token starting with '=') is treated as a continuation, never as an
                // empty key.
                if (eqIndex > 0)
                {
                    CommitPair(pairs, pendingKey, pendingValue);
                    pendingKey = token[..eqIndex];
                    pendingValue.Clear().Append(token.AsSpan(eqIndex + 1));
                }
                else if (pendingKey is not null)
                {
                    // Split removed empty entries, so runs of spaces inside a value collapse to
                    // one space.
                    pendingValue.Append(' ').Append(token);
                }
            }

            CommitPair(pairs, pendingKey, pendingValue);
            return pairs;
        }

        /// <summary>
        /// Tab- or custom-delimiter-separated extensions: each token between delimiters is
        /// one "key=value" pair, so a plain split is enough.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseDelimitedExtensions(string extension, char delimiter)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (string token in extension.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
            {
                int eqIndex = IndexOfUnescapedEquals(token);
                if (eqIndex > 0)
                {
                    pairs.Add(new KeyValuePair<string, string>(
                        token[..eqIndex].Trim(),
                        Unescape(token[(eqIndex + 1)..])));
                }
            }

            return pairs;
        }

        private static void CommitPair(List<KeyValuePair<string, string>> pairs, string? key, StringBuilder value)
        {
            if (key is not null)
            {
                pairs.Add(new KeyValuePair<string, string>(key, Unescape(value.ToString())));
            }
        }

        /// <summary>
        /// Finds the first '=' in <paramref name="token"/> that is not itself escaped
        /// (a preceding '\').
        /// </summary>
        private static int IndexOfUnescapedEquals(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                // Only one preceding backslash is checked, so "\\=" (escaped backslash then '=')
                // is also treated as escaped.
                if (token[i] == '=' && (i == 0 || token[i - 1] != '\\'))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Applies the escape rules shared by both CEF and LEEF extension pairs: a backslash
        /// is dropped (kept as its literal next character) before '=', a literal backslash
        /// (\\), or a pipe. Any other backslash is kept as it is.
        /// </summary>
        private static string Unescape(string value)
        {
            // The common case with no backslash returns the input without allocating.
            if (!value.Contains('\\'))
            {
                return value;
            }

            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // The pattern binds only to value[i + 1], so the three characters are alternatives
                // for the next character.
                if (ch == '\\' && i + 1 < value.Length && value[i + 1] is '=' or '\\' or '|')
                {
                    sb.Append(value[i + 1]);
                    i++;
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }
    }
}
