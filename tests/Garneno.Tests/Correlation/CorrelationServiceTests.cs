using Garneno.Core.Models;
using Garneno.Correlation;
using Xunit;

namespace Garneno.Tests.Correlation;

public class CorrelationServiceTests
{
    private static readonly Guid Firewall = Guid.NewGuid(), Server = Guid.NewGuid();
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
    private const int LinkDown = 1, Timeout = 2;
    private long _line;

    private UnifiedEvent Event(Guid source, int template, DateTimeOffset at) =>
        new(new LineRef(source, ++_line), at, null, template, []);

    [Fact]
    public void Repeated_a_then_b_gives_a_cluster_and_a_causal_candidate()
    {
        var service = new CorrelationService();
        var events = new List<UnifiedEvent>();
        for (var minute = 0; minute < 30; minute++)
        {
            events.Add(Event(Firewall, 99, T0.AddMinutes(minute)));
            events.Add(Event(Server, 98, T0.AddMinutes(minute).AddSeconds(1)));
        }

        // Minute 20: link-down on the firewall, then timeouts on the server, in a burst.
        for (var i = 0; i < 10; i++)
        {
            events.Add(Event(Firewall, LinkDown, T0.AddMinutes(20).AddSeconds(i)));
            events.Add(Event(Server, Timeout, T0.AddMinutes(20).AddSeconds(30 + i)));
        }

        var cluster = Assert.Single(service.FindTemporalClusters(events, CorrelationConfig.Default));
        Assert.Equal(T0.AddMinutes(20), cluster.StartUtc);
        Assert.Equal(new[] { Firewall, Server }.Order(), cluster.Contributors.Keys.Order());

        // A-then-B twice before the symptom, B the symptom itself.
        var symptom = T0.AddMinutes(40);
        var chain = new List<UnifiedEvent>
        {
            Event(Firewall, LinkDown, symptom.AddSeconds(-240)), Event(Server, Timeout, symptom.AddSeconds(-210)),
            Event(Firewall, LinkDown, symptom.AddSeconds(-120)), Event(Server, Timeout, symptom.AddSeconds(-90)),
            Event(Server, Timeout, symptom),
        };
        var candidates = service.FindCausalCandidates(chain, symptom);

        var top = candidates[0];
        Assert.Equal((Firewall, LinkDown), (top.Ref.SourceId, top.TemplateId));
        Assert.Contains(top.Reasons, r => r.Contains("statistically precedes", StringComparison.Ordinal));
        Assert.Contains("cross-source event", top.Reasons);
        Assert.All(candidates, c => Assert.True(c.TimestampUtc < symptom.AddSeconds(-60)));
    }

    [Fact]
    public void Adjacent_bursts_merge_into_one_cluster_spanning_both()
    {
        var service = new CorrelationService();
        var events = new List<UnifiedEvent>();
        for (var minute = 0; minute < 60; minute++)
        {
            events.Add(Event(Firewall, 99, T0.AddMinutes(minute)));
            events.Add(Event(Server, 98, T0.AddMinutes(minute).AddSeconds(1)));
        }

        // Minute 20 bursts on both sources, minute 21 bursts harder.
        for (var i = 0; i < 35; i++)
        {
            var at = T0.AddMinutes(i < 15 ? 20 : 21).AddSeconds(i % 15);
            events.Add(Event(Firewall, LinkDown, at));
            events.Add(Event(Server, Timeout, at.AddSeconds(30)));
        }

        var cluster = Assert.Single(service.FindTemporalClusters(events, CorrelationConfig.Default));
        Assert.Equal((T0.AddMinutes(20), T0.AddMinutes(22)), (cluster.StartUtc, cluster.EndUtc));
    }
}
