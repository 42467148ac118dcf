namespace Garneno.Analytics;

/// <summary>
/// Count for a key, together with the key's percentage share.
/// </summary>
public sealed record Ranking(string Key, int Count, double Percentage);
