using System;
using System.Collections.Generic;
using Garneno.Privacy;
using Garneno.Storage.Settings;

namespace Garneno.App.Services;

/// <summary>
/// Reads <see cref="ISettingsStore"/> on every <see cref="GetPolicy"/>
/// call so settings changes take effect on the next agent journey.
/// Built fresh per read — no state beyond the captured settings store
/// and the per-instance session seed.
/// </summary>
public sealed class AppSettingsTokenizationPolicyProvider : ITokenizationPolicyProvider
{
    private readonly ISettingsStore _settings;
    private readonly int _sessionSeed;

    public AppSettingsTokenizationPolicyProvider(ISettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // Chosen once per provider instance, so every policy from this instance shares one seed. A
        // new instance gets a different seed.
        _sessionSeed = System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue);
    }

    public TokenizationPolicy GetPolicy()
    {
        // Settings store is async; provider is sync, so block on the load.
        var s = _settings.LoadAsync().GetAwaiter().GetResult();
        // Types without a settings field are always Tokenize. Types backed by a setting use the
        // fallback shown when the stored string is not one of Off, Tokenize or Redact.
        var actions = new Dictionary<TokenType, TypeAction>
        {
            [TokenType.Ipv4] = ParseAction(s.Ipv4Action, TypeAction.Tokenize),
            [TokenType.Ipv6] = ParseAction(s.Ipv6Action, TypeAction.Tokenize),
            [TokenType.Fqdn] = ParseAction(s.FqdnAction, TypeAction.Tokenize),
            [TokenType.Email] = TypeAction.Tokenize,
            // Strict secret types — operator may explicitly Off/Redact in settings.
            [TokenType.ApiKey] = ParseAction(s.ApiKeyAction, TypeAction.Redact),
            [TokenType.Jwt] = ParseAction(s.JwtAction, TypeAction.Redact),
            [TokenType.ConnectionString] = ParseAction(s.ConnectionStringAction, TypeAction.Redact),
            [TokenType.PrivateKeyBlock] = ParseAction(s.PrivateKeyBlockAction, TypeAction.Redact),
            [TokenType.MacAddress] = ParseAction(s.MacAddressAction, TypeAction.Tokenize),
            [TokenType.UrlCredentials] = ParseAction(s.UrlCredentialsAction, TypeAction.Redact),
            [TokenType.Iban] = ParseAction(s.IbanAction, TypeAction.Tokenize),
            [TokenType.CryptoWallet] = ParseAction(s.CryptoWalletAction, TypeAction.Tokenize),
            [TokenType.WindowsSid] = ParseAction(s.WindowsSidAction, TypeAction.Tokenize),
            [TokenType.Username] = ParseAction(s.UsernameAction, TypeAction.Tokenize),
        };
        return new TokenizationPolicy(actions, _sessionSeed);
    }

    /// <summary>
    /// The match is exact and case-sensitive. A differently cased value such as "redact" falls back
    /// to the default rather than being applied.
    /// </summary>
    private static TypeAction ParseAction(string value, TypeAction fallback) => value switch
    {
        "Off" => TypeAction.Off,
        "Tokenize" => TypeAction.Tokenize,
        "Redact" => TypeAction.Redact,
        _ => fallback,
    };
}
