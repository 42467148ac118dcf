using System.Text.Json;
using Garneno.Core.Audit;
using Xunit;

namespace Garneno.Tests.Core;

public class AuditLogTests
{
    [Fact]
    public async Task AppendsPersistsAndTrimsEntries()
    {
        var root = Path.Combine(Path.GetTempPath(), $"garneno-audit-{Guid.NewGuid():N}");
        try
        {
            var trimmed = new List<AuditEntry>();
            using (var log = new AuditLog(null, root, null, null, new AuditMemoryPolicy(2, 10, 30), null, null))
            {
                log.EntriesTrimmed += (_, e) => trimmed.AddRange(e.RemovedEntries);
                log.BeginSession(Guid.NewGuid());
                for (int i = 0; i < 3; i++)
                {
                    await log.AppendAsync(new AuditEntry(DateTimeOffset.UtcNow, "llm", "called", $"call {i}",
                        new Dictionary<string, string> { ["n"] = i.ToString() }));
                }

                Assert.Equal(["call 1", "call 2"], log.Entries.Select(e => e.Subject));
                Assert.Equal("call 0", Assert.Single(trimmed).Subject);
                Assert.Equal(1, log.SessionTrimmed);

                // The session file keeps every entry after the marker line, mirror trim or not.
                var lines = File.ReadAllLines(log.CurrentSessionFilePath!);
                Assert.Equal(4, lines.Length);
                using var last = JsonDocument.Parse(lines[^1]);
                Assert.Equal("call 2", last.RootElement.GetProperty("sub").GetString());
                Assert.Equal("2", last.RootElement.GetProperty("p").GetProperty("n").GetString());
                Assert.Contains("call 2", log.RenderMarkdown());
            }
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void NewSessionsPruneSegmentsBeyondRetention()
    {
        var root = Path.Combine(Path.GetTempPath(), $"garneno-audit-{Guid.NewGuid():N}");
        try
        {
            var clock = new StepClock();
            using var log = new AuditLog(null, root, null, null, new AuditMemoryPolicy(100, 2, 30), clock, null);
            for (int i = 0; i < 4; i++)
                log.BeginSession(Guid.NewGuid());
            var files = Directory.GetFiles(root);
            Assert.Equal(2, files.Length);
            Assert.Contains(log.CurrentSessionFilePath, files);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private sealed class StepClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => _now = _now.AddSeconds(1);
    }
}
