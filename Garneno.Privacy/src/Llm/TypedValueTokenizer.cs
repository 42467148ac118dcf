using System.Text;
using Garneno.Llm;

namespace Garneno.Privacy.Llm;

/// <summary>
/// The one entry that tokenizes text on its way to the model. Free text goes through the
/// detectors; a value marked with its declared kind (<see cref="TypedValueMarkup"/>) is claimed
/// as that kind, so it is tokenized even where no detector would recognise it. Values remembered
/// from earlier context (<see cref="KnownValueScanner"/>) are replaced last, wherever nothing else
/// already wrote. The markup itself never reaches the model.
/// </summary>
internal static class TypedValueTokenizer
{
    public static string Tokenize(ITokenizationService tokenization, string text, TokenizationPolicy policy, TokenMap map,
        KnownValueScanner? known, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tokenization);
        ArgumentNullException.ThrowIfNull(text);
        var spans = new List<TypedValueSpan>();
        var plain = TypedValueMarkup.MayContainMarkup(text) ? TypedValueMarkup.Unwrap(text, spans) : text;

        var output = new StringBuilder(plain.Length);
        var written = new List<(int Start, int Length)>();
        var next = 0;
        foreach (var span in spans)
        {
            AppendFreeText(tokenization, plain[next..span.Start], policy, map, output, written, cancellationToken);
            if (!span.JsonEscaped && EntityTokenTypes.TryGetTokenType(span.Kind, out var type)
                && tokenization.ClaimTypedValue(span.Value, type, policy, map, cancellationToken) is { Count: > 0 } claims)
            {
                var at = 0;
                foreach (var claim in claims)
                {
                    output.Append(span.Value, at, claim.Start - at);
                    written.Add((output.Length, claim.Replacement.Length));
                    output.Append(claim.Replacement);
                    at = claim.Start + claim.Length;
                }

                output.Append(span.Value, at, span.Value.Length - at);
            }
            else
            {
                // A kind without a token type, or an escaped value, is read as free text.
                AppendFreeText(tokenization, plain.Substring(span.Start, span.Length), policy, map, output, written, cancellationToken);
            }

            next = span.Start + span.Length;
        }

        AppendFreeText(tokenization, plain[next..], policy, map, output, written, cancellationToken);
        var result = output.ToString();
        return known is { Count: > 0 } ? known.Apply(result, written, out _) : result;
    }

    private static void AppendFreeText(ITokenizationService tokenization, string text, TokenizationPolicy policy, TokenMap map,
        StringBuilder output, List<(int Start, int Length)> written, CancellationToken cancellationToken)
    {
        if (text.Length == 0) return;
        var tokenized = tokenization.Tokenize(text, policy, map, cancellationToken);
        foreach (var span in tokenized.Spans)
        {
            written.Add((output.Length + span.OutputStart, span.OutputLength));
        }

        output.Append(tokenized.Content);
    }
}
