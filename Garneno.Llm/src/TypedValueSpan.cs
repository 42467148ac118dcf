namespace Garneno.Llm;

/// <summary>
/// One typed value <see cref="TypedValueMarkup.Unwrap(string, ICollection{TypedValueSpan})"/> found:
/// where its text stands in the unwrapped output, its kind, its decoded value, and whether the
/// output keeps it in its JSON-escaped spelling (then <see cref="Length"/> counts escaped characters).
/// </summary>
public sealed record TypedValueSpan(int Start, int Length, string Kind, string Value, bool JsonEscaped);
