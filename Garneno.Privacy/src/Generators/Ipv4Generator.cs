using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake IPv4 inside the three RFC 5737 documentation networks (192.0.2.0/24,
/// 198.51.100.0/24, 203.0.113.0/24), never a network or broadcast address.
/// </summary>
public sealed class Ipv4Generator : IGenerator
{
    private static readonly string[] DocumentationNetworks = ["192.0.2.", "198.51.100.", "203.0.113."];

    public TokenType Type => TokenType.Ipv4;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the next host in the same network, wrapping 254 → 1.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var dot = fake.LastIndexOf('.');
        var host = int.Parse(fake.AsSpan(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture, $"{fake[..(dot + 1)]}{host % 254 + 1}");
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        // Hosts 1-254 only: .0 and .255 read as network and broadcast addresses.
        return string.Create(CultureInfo.InvariantCulture, $"{DocumentationNetworks[digest[0] % DocumentationNetworks.Length]}{1 + digest[1] % 254}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        foreach (var network in DocumentationNetworks)
        {
            if (candidate.StartsWith(network, StringComparison.Ordinal)
                && byte.TryParse(candidate.AsSpan(network.Length), NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return true;
        }

        return false;
    }
}
