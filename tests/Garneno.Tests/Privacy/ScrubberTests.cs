using Garneno.Core.Audit;
using Garneno.Privacy;
using Garneno.Privacy.Export;
using Xunit;

namespace Garneno.Tests.Privacy;

public class ScrubberTests
{
    private const string Address = "alice@contoso.org";

    [Fact]
    public async Task ScrubbingAuditLogAndExportScrubbers_RemoveAKnownValue()
    {
        var directory = Path.Combine(Path.GetTempPath(), "garneno-scrub-" + Guid.NewGuid().ToString("N"));
        using var service = new TokenizationService();
        var policy = TokenizationPolicy.CreateDefault();
        try
        {
            using var inner = new AuditLog(null, directory, null, null, null, null, null);
            inner.BeginSession(Guid.NewGuid());
            var scrubbing = new ScrubbingAuditLog(inner, service, policy, ScrubbingAuditLog.WideCategories);
            var entry = new AuditEntry(DateTimeOffset.UtcNow, "chat", "message", $"mail from {Address}",
                new Dictionary<string, string> { ["to"] = Address });

            await scrubbing.AppendAsync(entry);

            var stored = Assert.Single(inner.Entries);
            Assert.DoesNotContain(Address, stored.Subject, StringComparison.Ordinal);
            Assert.DoesNotContain(Address, stored.Payload!["to"], StringComparison.Ordinal);
            Assert.DoesNotContain(Address, File.ReadAllText(inner.CurrentSessionFilePath!), StringComparison.Ordinal);

            var exported = new ExportAuditEntryScrubber(service, policy, scrubbing.SharedMap, new HashSet<string>()).Scrub(entry);
            Assert.Equal(stored.Subject, exported.Subject);
            Assert.DoesNotContain(Address, new ExportTextScrubber(service, policy, scrubbing.SharedMap).Scrub($"to {Address}"), StringComparison.Ordinal);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }
}
