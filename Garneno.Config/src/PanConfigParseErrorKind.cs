namespace Garneno.Config;

/// <summary>
/// Which failure a <see cref="PanConfigParseException"/> represents, so callers can branch on kind
/// without parsing a message.
/// </summary>
public enum PanConfigParseErrorKind
{
    /// <summary>The input is not well-formed XML: unbalanced tags, bad encoding.</summary>
    MalformedXml = 0,

    /// <summary>XML was well-formed, but its root element is neither &lt;config&gt; nor &lt;shared-policy&gt;.</summary>
    NotPanConfig = 1,

    /// <summary>Accepted byte length exceeded the caller's maximum.</summary>
    InputTooLarge = 2,

    /// <summary>Element nesting depth exceeded the parser's structural bound.</summary>
    NestingTooDeep = 3,

    /// <summary>Total element count exceeded the parser's structural bound.</summary>
    TooManyNodes = 4,
}
