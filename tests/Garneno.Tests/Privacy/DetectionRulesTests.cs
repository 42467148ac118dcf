using Garneno.Privacy;
using Garneno.Privacy.Detectors;
using Xunit;

namespace Garneno.Tests.Privacy;

public class DetectionRulesTests
{
    [Fact]
    public void Detectors_ReportOnlyValuesThatPassTheirChecks()
    {
        Assert.Single(new IbanDetector().Detect("pay GB82 WEST 1234 5698 7654 32 today"));
        Assert.Empty(new IbanDetector().Detect("pay GB82 WEST 1234 5698 7654 33 today"));
        Assert.Single(new SsnDetector().Detect("ssn 123-45-6789"));
        // The 900 series is never issued; the generator's stand-ins live there.
        Assert.Empty(new SsnDetector().Detect("ssn 923-45-6789"));
        Assert.Single(new WindowsSidDetector().Detect("S-1-5-21-3623811015-3361044348-30300820-1013"));
        Assert.Empty(new WindowsSidDetector().Detect("S-1-5-18"));
    }

    [Fact]
    public void Tokenize_RedactsATypeSetToRedactAndNothingRestoresIt()
    {
        using var service = new TokenizationService();
        var policy = new TokenizationPolicy(new Dictionary<TokenType, TypeAction> { [TokenType.Email] = TypeAction.Redact }, 7);

        var tokenized = service.Tokenize("mail alice@contoso.org", policy);

        Assert.Equal("mail [REDACTED-Email]", tokenized.Content);
        Assert.Equal("mail [REDACTED-Email]", service.Detokenize(tokenized.Content, tokenized.Map));
    }

    [Fact]
    public void Detokenize_RestoresAnIpv6StandInTheModelWroteCompressed()
    {
        using var service = new TokenizationService();
        var policy = new TokenizationPolicy(new Dictionary<TokenType, TypeAction> { [TokenType.Ipv6] = TypeAction.Tokenize }, 7);
        var tokenized = service.Tokenize("peer fe80::1ff:fe23:4567:890a", policy);
        var fake = tokenized.Content["peer ".Length..];

        // The model shortens 2001:0db8:… to 2001:db8:… when it repeats the address.
        var respelled = System.Net.IPAddress.Parse(fake).ToString();
        Assert.NotEqual(fake, respelled);

        Assert.Equal("seen fe80::1ff:fe23:4567:890a", service.Detokenize($"seen {respelled}", tokenized.Map));
    }
}
