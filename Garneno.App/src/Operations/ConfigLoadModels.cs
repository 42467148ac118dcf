using Garneno.Config;

namespace Garneno.App.Operations;

/// <summary>
/// One config file to bring into the session. <paramref name="DisplayName"/>
/// is the user-facing label; null falls back to the file's name.
/// </summary>
public sealed record ConfigLoadRequest(string Path, string? DisplayName = null);

/// <summary>One file that failed to import — never thrown across the batch.</summary>
public sealed record ConfigLoadFailure(string Path, string DisplayName, string Message);

/// <summary>
/// Loaded keeps request order and holds only sources already registered in the store. Each failed
/// file gets one entry in Failures.
/// </summary>
public sealed record ConfigLoadResult(
	IReadOnlyList<ConfigSource> Loaded,
	IReadOnlyList<ConfigLoadFailure> Failures);
