using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects IPv6 addresses in every spelling the parser accepts: full, zero-compressed and with an
/// embedded IPv4 tail. Each address is also read as its 128-bit value, so two spellings of one
/// address can be recognised as the same.
/// </summary>
public sealed partial class Ipv6Detector : IDetector
{
    public TokenType Type => TokenType.Ipv6;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (var (start, length, _) in EnumerateAddresses(content))
        {
            yield return new TokenMatch(TokenType.Ipv6, content.Substring(start, length), start, length, 0.90f);
        }
    }

    /// <summary>
    /// True when the whole of <paramref name="text"/> is one IPv6 address; <paramref name="value"/>
    /// is then its 128-bit value.
    /// </summary>
    public static bool TryReadAddress(ReadOnlySpan<char> text, out UInt128 value)
    {
        value = default;
        // Two colons at least: "12:30" or a MAC-like pair is never taken for an address, and the
        // parser's scope ("%eth0") and bracket forms are not accepted.
        if (text.Count(':') < 2 || text.IndexOfAny('%', '[', ']') >= 0 || text.IndexOfAnyExcept(':', '.') < 0
            || !IPAddress.TryParse(text, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        Span<byte> bytes = stackalloc byte[16];
        address.TryWriteBytes(bytes, out _);
        value = BinaryPrimitives.ReadUInt128BigEndian(bytes);
        return true;
    }

    /// <summary>Every IPv6 address in <paramref name="text"/>, left to right, with its offset, length and value.</summary>
    public static IEnumerable<(int Start, int Length, UInt128 Value)> EnumerateAddresses(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (Match match in CandidateRegex().Matches(text))
        {
            // A sentence may end right after an address, so trailing dots are not part of it.
            var length = match.Value.TrimEnd('.').Length;
            if (TryReadAddress(text.AsSpan(match.Index, length), out var value))
            {
                yield return (match.Index, length, value);
            }
        }
    }

    /// <summary>A run of hex digits, colons and dots holding at least two colons.</summary>
    [GeneratedRegex(@"(?<![\w:.])(?=[0-9A-Fa-f.]*:[0-9A-Fa-f.]*:)[0-9A-Fa-f:.]+(?![\w:])", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex CandidateRegex();
}
