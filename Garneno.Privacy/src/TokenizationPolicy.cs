using System.Security.Cryptography;

namespace Garneno.Privacy;

/// <summary>
/// Per-session tokenization policy: a per-<see cref="TokenType"/> action mapping,
/// a CSPRNG seed, and optional custom regex patterns. Immutable — trim categories
/// via <c>with  { TypeActions = ... }</c> rather than mutating in place.
/// </summary>
/// <remarks>
/// <para>
/// Default policy tokenizes everything we recognize; users who want a tighter
/// surface (e.g. only redact-without-tokenize for highest-sensitivity types)
/// flip individual entries to <see cref="TypeAction.Redact"/> or remove a type
/// from the dictionary entirely (the missing-entry fallback is
/// <see cref="TypeAction.Off"/>, i.e. "do nothing with this type").
/// </para>
/// <para>
/// <c>AssumeContextWords</c> is the one bool that gates <em>detection</em>
/// rather than tokenization: when set, recognizers may fire on a value even
/// when there's no contextual keyword in scope. Default <c>false</c>
/// deliberately — we'd rather under-detect than over-call a random
/// alphanumeric blob a real API key.
/// </para>
/// </remarks>
public sealed record TokenizationPolicy(
    IReadOnlyDictionary<TokenType, TypeAction> TypeActions,
    int SessionSeed,
    IReadOnlyList<CustomPattern>? CustomPatterns = null,
    bool AssumeContextWords = false)
{
    /// <summary>
    /// Built-in default policy: everything tokenizable gets
    /// <see cref="TypeAction.Tokenize"/>; secret-shaped types
    /// (<see cref="TokenType.ApiKey"/>, <see cref="TokenType.Jwt"/>,
    /// <see cref="TokenType.ConnectionString"/>,
    /// <see cref="TokenType.PrivateKeyBlock"/>,
    /// <see cref="TokenType.UrlCredentials"/>) get <see cref="TypeAction.Redact"/>
    /// — these are high-stakes credentials where the safest default is to
    /// remove the raw secret and give the model a placeholder, rather than
    /// hope the round-trip through a fake-then-restore never leaks the real
    /// value.
    /// </summary>
    public static TokenizationPolicy CreateDefault()
    {
        // A TokenType with no entry here resolves to Off through ActionFor, so the default policy
        // leaves it untouched. Secret-shaped types map to Redact and the rest to Tokenize.
        var actions = new Dictionary<TokenType, TypeAction>
        {
            [TokenType.Ipv4] = TypeAction.Tokenize,
            [TokenType.Ipv6] = TypeAction.Tokenize,
            [TokenType.Fqdn] = TypeAction.Tokenize,
            [TokenType.Hostname] = TypeAction.Tokenize,
            [TokenType.Email] = TypeAction.Tokenize,
            [TokenType.Phone] = TypeAction.Tokenize,
            [TokenType.Ssn] = TypeAction.Tokenize,
            [TokenType.CreditCard] = TypeAction.Tokenize,
            [TokenType.DateOfBirth] = TypeAction.Tokenize,
            [TokenType.MedicalId] = TypeAction.Tokenize,
            [TokenType.ApiKey] = TypeAction.Redact,
            [TokenType.Jwt] = TypeAction.Redact,
            [TokenType.ConnectionString] = TypeAction.Redact,
            [TokenType.PrivateKeyBlock] = TypeAction.Redact,
            [TokenType.MacAddress] = TypeAction.Tokenize,
            [TokenType.UrlCredentials] = TypeAction.Redact,
            [TokenType.Iban] = TypeAction.Tokenize,
            [TokenType.CryptoWallet] = TypeAction.Tokenize,
            [TokenType.WindowsSid] = TypeAction.Tokenize,
            [TokenType.Username] = TypeAction.Tokenize,
        };

        // The upper bound is exclusive, so the seed falls in 0 through int.MaxValue − 1 and is
        // never negative. Each call draws a fresh seed, so two default policies rarely share one.
        // The last two arguments match the parameter defaults.
        return new TokenizationPolicy(
            actions,
            SessionSeed: RandomNumberGenerator.GetInt32(int.MaxValue),
            CustomPatterns: null,
            AssumeContextWords: false);
    }

    /// <summary>Resolve a per-type action; missing entries are <see cref="TypeAction.Off"/>.</summary>
    public TypeAction ActionFor(TokenType type) =>
        TypeActions.TryGetValue(type, out var action) ? action : TypeAction.Off;
}
