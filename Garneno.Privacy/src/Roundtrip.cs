using System.Text.RegularExpressions;

namespace Garneno.Privacy;

public static partial class Roundtrip
{
    /// <summary>
    /// The separator is optional, so both 123-45-6789 and 123456789 match. NonBacktracking keeps
    /// the time to match linear in the length of the input.
    /// </summary>
    [GeneratedRegex(@"\b\d{3}[-\t\p{Zs}]?\d{2}[-\t\p{Zs}]?\d{4}\b", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex SocialSecurityNumberPattern();
    /// <summary>
    /// The creds group holds only the user:password part between :// and @. The lookahead requires
    /// a host character after the @.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.-])[A-Za-z][A-Za-z0-9+.-]{1,15}://(?<creds>[^/@:\s]{1,64}:[^/\s]{1,128})@(?=[^\s/@])", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    internal static partial Regex UrlCredentialsPattern();
    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer word or path, so a\b\c
    /// yields no match.
    /// </summary>
    [GeneratedRegex(@"(?<![\w\\:.-])(?<d>[A-Za-z][A-Za-z0-9-]{0,14})\\(?<du>[A-Za-z0-9][A-Za-z0-9._$-]{0,62}[A-Za-z0-9$]|[A-Za-z0-9])(?![\w\\])", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    internal static partial Regex DomainUserPattern();
    /// <summary>
    /// The u group takes either a bare token that starts and ends with a letter or digit, or a
    /// quoted value of 1 to 64 characters on one line. The label group also accepts prefixed names
    /// such as db_user.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?<l>(?:[a-z][a-z_.-]{0,40}[_-]?)?user(?:[ _-]?name)?|account[ _-]?name|sam[ _-]?account[ _-]?name|identity[ _-]?name|fqdn)[\t\p{Zs}]*[=:][\t\p{Zs}]*(?<u>[a-z0-9](?:[a-z0-9._$@\\/-]*[a-z0-9$])?|""[^""\r\n]{1,64}"")", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex UsernameAssignmentPattern();
    [GeneratedRegex(@"(?<![\w-])S-1-\d{1,2}(?:-\d{1,10}){1,15}(?![\w-])", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    internal static partial Regex WindowsSidPattern();
    /// <summary>
    /// The key must be the whole string: one of four prefixes followed by exactly 16 uppercase
    /// letters or digits.
    /// </summary>
    [GeneratedRegex(@"\A(?:AKIA|ASIA|ABIA|ACCA)[A-Z0-9]{16}\z", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex AwsAccessKeyPattern();
    [GeneratedRegex(@"^cfgobj-[0-9a-f]{14}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex ConfigObjectIdPattern();
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex IsoDatePattern();
    /// <summary>
    /// The label group captures the key type, for example RSA PRIVATE KEY.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN (?<label>[A-Z ]{0,24}PRIVATE KEY(?: BLOCK)?)-----", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex PrivateKeyHeaderPattern();
    [GeneratedRegex(@"^(?:EXAMPLE\\)?user-\d{1,6}(?:@example\.(?:com|org|net))?$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    internal static partial Regex ExampleUserPattern();
}
