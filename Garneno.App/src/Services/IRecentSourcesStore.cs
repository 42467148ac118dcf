/*
 * Loads, records and clears sets of recently used source paths. Each record is stamped with a UTC
 * time that the caller supplies.
 */
namespace Garneno.App.Services;

public interface IRecentSourcesStore
{
    IReadOnlyList<RecentSourceSet> Load();
    void Record(IReadOnlyList<string> paths, DateTimeOffset nowUtc);
    void Clear();
}
