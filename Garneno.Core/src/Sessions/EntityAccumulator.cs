using System.Net;
using System.Text.RegularExpressions;
using Garneno.Core.Entities;
using Garneno.Core.Models;

namespace Garneno.Core.Sessions;

/// <summary>
/// Collects the entities lines name — IPv4 addresses (<c>ipv4</c>), MAC addresses (<c>mac</c>),
/// host names with at least two dots whose last label is no file extension (<c>fqdn</c>) and <c>user=</c>/<c>username:</c> values
/// (<c>user</c>) — with first and last sighting and per-source counts.
/// </summary>
internal sealed partial class EntityAccumulator
{
    private readonly Dictionary<EntityKey, Accumulated> _entities = new();

    private sealed class Accumulated
    {
        public DateTimeOffset First { get; set; } = DateTimeOffset.MaxValue;
        public DateTimeOffset Last { get; set; } = DateTimeOffset.MinValue;
        public int Total { get; set; }
        public Dictionary<Guid, int> PerSource { get; } = new();
    }

    /// <param name="fallbackTime">The sighting time of a line that carries no timestamp.</param>
    public void Add(LogLine line, DateTimeOffset fallbackTime)
    {
        foreach (Match m in Ipv4Regex().Matches(line.Text))
        {
            if (IPAddress.TryParse(m.Value, out _)) Record("ipv4", m.Value, line, fallbackTime);
        }
        foreach (Match m in MacRegex().Matches(line.Text))
        {
            Record("mac", m.Value.Replace('-', ':').ToLowerInvariant(), line, fallbackTime);
        }
        foreach (Match m in FqdnRegex().Matches(line.Text))
        {
            // A name ending in a file or module extension (Svc.Backup.log, ntdll.dll) is a file, not a host.
            var last = m.ValueSpan[(m.ValueSpan.LastIndexOf('.') + 1)..];
            if (!FileExtensionLabels.IsFileTypeExtension(last) && !FileExtensionLabels.IsModuleExtension(last))
                Record("fqdn", m.Value.ToLowerInvariant(), line, fallbackTime);
        }
        foreach (Match m in UserRegex().Matches(line.Text))
        {
            Record("user", m.Groups["user"].Value, line, fallbackTime);
        }
    }

    public IReadOnlyList<Entity> Snapshot() =>
        [.. _entities.Select(kv => new Entity(kv.Key, kv.Key.Type, kv.Key.Value, kv.Value.First, kv.Value.Last,
            kv.Value.Total, new Dictionary<Guid, int>(kv.Value.PerSource)))];

    private void Record(string type, string value, LogLine line, DateTimeOffset fallbackTime)
    {
        var key = new EntityKey(type, value);
        if (!_entities.TryGetValue(key, out var entity))
        {
            _entities[key] = entity = new Accumulated();
        }
        var time = line.TimestampUtc ?? fallbackTime;
        if (time < entity.First) entity.First = time;
        if (time > entity.Last) entity.Last = time;
        entity.Total++;
        entity.PerSource[line.Ref.SourceId] = entity.PerSource.GetValueOrDefault(line.Ref.SourceId) + 1;
    }

    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Regex();

    [GeneratedRegex(@"\b[0-9A-Fa-f]{2}(?:[:-][0-9A-Fa-f]{2}){5}\b", RegexOptions.CultureInvariant)]
    private static partial Regex MacRegex();

    [GeneratedRegex(@"\b(?=[A-Za-z0-9-]*[A-Za-z])[A-Za-z0-9-]{1,63}(?:\.[A-Za-z0-9-]{1,63}){1,}\.[A-Za-z]{2,24}\b", RegexOptions.CultureInvariant)]
    private static partial Regex FqdnRegex();

    [GeneratedRegex(@"\buser(?:name)?\s*[=:]\s*""?(?<user>[A-Za-z0-9._@\\-]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UserRegex();
}
