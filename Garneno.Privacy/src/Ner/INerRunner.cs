namespace Garneno.Privacy.Ner;

/// <summary>
/// Finds spans of personal names; check IsReady before relying on results.
/// </summary>
public interface INerRunner
{
	bool IsReady { get; }

	IReadOnlyList<NerSpan> FindPersonSpans(string text);
}

/// <summary>
/// Lifecycle of the name-recognition model download. Failed covers cancellation, integrity
/// mismatch, exhausted retries and load errors alike; LastError tells them apart.
/// </summary>
public enum NerModelState
{
	NotDownloaded,
	Downloading,
	Ready,
	Failed,
}
