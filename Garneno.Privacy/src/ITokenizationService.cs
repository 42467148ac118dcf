namespace Garneno.Privacy;

public interface ITokenizationService
{
    /// <param name="cancellationToken">
    /// Cancels the detection pass.
    /// </param>
    TokenizedContent Tokenize(string content, TokenizationPolicy policy, TokenMap? existingMap = null,
        CancellationToken cancellationToken = default);

    /// <remarks>
    /// A defeated claim comes back with a null <see cref="TypedValueClaim.Fake"/>: nothing was
    /// mapped, and exhausting every candidate does not erase the original.
    /// </remarks>
    IReadOnlyList<TypedValueClaim> ClaimTypedValue(string value, TokenType type, TokenizationPolicy policy,
        TokenMap map, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            $"{GetType().Name} cannot claim a value of a known type, so a request that carries one cannot be sent through it.");

    /// <summary>
    /// The map passed in supplies the fakes to be swapped back for their originals.
    /// </summary>
    string Detokenize(string llmOutput, TokenMap map);
}
