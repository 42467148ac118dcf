namespace Garneno.Storage.Settings;

/// <summary>
/// A user-defined HTTP header. <c>IsSensitive</c> marks headers whose values
/// are secrets.
/// </summary>
public sealed record CustomHeader(string Name, string Value, bool IsSensitive);
