using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake person name from fixed stand-in lists: a single-word original gets a first name, a
/// longer one a first name and one of the placeholder surnames (<c>Doe</c>, <c>Roe</c>, …). The
/// first names are rare ones, because a stand-in is restored wherever it occurs in a reply and
/// a short common name ("Pat") would also be found inside ordinary words ("Path").
/// </summary>
public sealed class PersonNameGenerator : IGenerator
{
    private static readonly string[] FirstNames =
    [
        "Quinlan", "Marisol", "Evander", "Rosalind", "Thaddeus", "Ottoline", "Leopold", "Imogen",
        "Cosima", "Barnaby", "Isolde", "Ezekiel", "Philippa", "Casimir", "Wilhelmina", "Peregrine",
    ];

    private static readonly string[] Surnames = ["Doe", "Roe", "Moe", "Public", "Example", "Sample", "Placeholder", "Nobody"];

    public TokenType Type => TokenType.PersonalName;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the last name moves to the next in its list.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var space = fake.LastIndexOf(' ');
        var names = space < 0 ? FirstNames : Surnames;
        var next = names[(Array.IndexOf(names, fake[(space + 1)..]) + 1) % names.Length];
        return fake[..(space + 1)] + next;
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var first = FirstNames[digest[0] % FirstNames.Length];
        return original.Trim().Contains(' ', StringComparison.Ordinal) ? $"{first} {Surnames[digest[1] % Surnames.Length]}" : first;
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var words = candidate.Split(' ');
        return FirstNames.Contains(words[0]) && (words.Length == 1 || (words.Length == 2 && Surnames.Contains(words[1])));
    }
}
