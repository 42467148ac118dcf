using Garneno.Privacy;
using Xunit;

namespace Garneno.Tests.Privacy;

public class TokenizationServiceTests
{
    private const string Sample =
        "conn from 10.20.30.40 and 2a00:1450:4001:81c::200e by alice@contoso.org on srv-db01.corp.contoso.net (host WEB-0042)\n" +
        "card 4539 1488 0343 6467, api_key=Zk3Qp9Lm2Xv8Rt5Wn7Yb token eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.dozjgNryP4J3jVmNHl0w5N_XgL0n3I9PlFUP0THsR8U\n" +
        "nic 3c:22:fb:91:0a:7e phone (415) 867-5309 ssn 123-45-6789";

    private static TokenizationPolicy TokenizeEverything() =>
        new(Enum.GetValues<TokenType>().ToDictionary(type => type, _ => TypeAction.Tokenize), SessionSeed: 1234);

    [Fact]
    public void Tokenize_ReplacesEveryKindAndDetokenizeRestoresTheText()
    {
        using var service = new TokenizationService();
        var tokenized = service.Tokenize(Sample, TokenizeEverything());

        foreach (var original in new[] { "10.20.30.40", "2a00:1450:4001:81c::200e", "alice@contoso.org", "srv-db01.corp.contoso.net", "WEB-0042",
                     "4539 1488 0343 6467", "Zk3Qp9Lm2Xv8Rt5Wn7Yb", "eyJhbGciOiJIUzI1NiJ9", "3c:22:fb:91:0a:7e", "867-5309", "123-45-6789" })
        {
            Assert.DoesNotContain(original, tokenized.Content, StringComparison.Ordinal);
        }

        Assert.Equal(Sample, service.Detokenize(tokenized.Content, tokenized.Map));
    }

    [Fact]
    public void Tokenize_LeavesATypeSetToOffAlone()
    {
        using var service = new TokenizationService();
        var policy = TokenizeEverything() with
        {
            TypeActions = new Dictionary<TokenType, TypeAction> { [TokenType.Ipv4] = TypeAction.Off, [TokenType.Email] = TypeAction.Tokenize },
        };

        var tokenized = service.Tokenize("from 10.20.30.40 by alice@contoso.org", policy);

        Assert.StartsWith("from 10.20.30.40 by ", tokenized.Content, StringComparison.Ordinal);
        Assert.DoesNotContain("alice@contoso.org", tokenized.Content, StringComparison.Ordinal);
    }
}
