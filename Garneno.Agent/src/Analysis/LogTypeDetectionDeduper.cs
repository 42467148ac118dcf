using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Call-site dedupe: collapses the bundle's
/// per-file <see cref="ILogTypeDetector.DetectAsync"/> calls to one call per
/// distinct head shape.
///
/// Pipeline: (1) <b>key</b> every source via <see cref="HeadShapeHasher"/>
/// (parallel, <c>Math.Clamp(processors, 1, 8)</c> workers),
/// (2) <b>group</b> by key — null key (deterministic label, empty sample or
/// masking timeout) stays its own group, never shared with another source;
/// (3) <b>detect</b> once per group with width <c>llmWidth</c>,
/// representative = first member in input order; (4) <b>fan out</b> — every
/// member gets the representative's result; only non-representative members
/// carry the representative's path in
/// <see cref="DetectionDedupeOutcome.SharedFromPath"/>.
///</summary>
/// <remarks>
/// <para><b>Correlation stamping:</b> the report is a return value, not a
/// log — the CALLER stamps any correlation ids.</para>
/// <para><b>Failures:</b> a group whose detection throws or is skipped is
/// retried once, sequentially, through its representative; a failure on
/// retry fails each member via its
/// <see cref="DetectionDedupeOutcome.Exception"/> (the caller counts those
/// toward its per-run error budget). Each retry counts as a detector call.
/// Confidence-0 / empty-label results still SHARE; they are only not
/// written back to the persistent cache.</para>
/// </remarks>
public static class LogTypeDetectionDeduper
{
	/// <summary>
	/// Caps the number of hashing workers; phase 1 is CPU work, so more workers than this add
	/// little.
	/// </summary>
	private const int MaxHashParallelism = 8;

	/// <summary>
	/// Runs detection for <paramref name="inputs"/>, one detector call per
	/// distinct head shape, and reports each source through
	/// <paramref name="onSourceCompleted"/>.
	/// </summary>
	public static Task<DetectionDedupeReport> RunAsync(IReadOnlyList<DetectionDedupeInput> inputs, ILogTypeDetector detector, IDetectionLabelCache? persistentCache, int llmWidth, Action<int, DetectionDedupeOutcome> onSourceCompleted, CancellationToken ct = default)
		=> RunAsync(inputs, detector, persistentCache, llmWidth, onSourceCompleted, HeadShapeHasher.ComputeKey, ct);

	/// <inheritdoc cref="RunAsync(IReadOnlyList{DetectionDedupeInput}, ILogTypeDetector, IDetectionLabelCache?, int, Action{int, DetectionDedupeOutcome}, CancellationToken)"/>
	internal static async Task<DetectionDedupeReport> RunAsync(IReadOnlyList<DetectionDedupeInput> inputs, ILogTypeDetector detector, IDetectionLabelCache? persistentCache, int llmWidth, Action<int, DetectionDedupeOutcome> onSourceCompleted, Func<string, IReadOnlyList<string>, string> computeShapeKey, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		ArgumentNullException.ThrowIfNull(detector);
		ArgumentNullException.ThrowIfNull(onSourceCompleted);
		ArgumentNullException.ThrowIfNull(computeShapeKey);
		ArgumentOutOfRangeException.ThrowIfLessThan(llmWidth, 1);

		// Phase 1: per-source keying (CPU, parallel, each worker writes only
		// its own slot), reading the head sample through the detector.
		// Masking runs under the volatile-token regex's 200 ms match timeout;
		// a RegexMatchTimeoutException is swallowed per source below and the
		// key stays null, never degraded masked text.
		// Deterministic-label skip: a BaseFormat that is already definitive
		// is flagged deterministic and skips keying and sampling.
		// Path-classifier short-circuit: a relative path that
		// PanTsfPathClassifier already classifies is treated the same way.
		var shapeKeys = new string?[inputs.Count];
		// Kept so the detector reuses the same sample in phase 3 instead of reading the file
		// again; it stays null for deterministic or empty sources.
		var samples = new IReadOnlyList<string>?[inputs.Count];
		var deterministicLabel = new bool[inputs.Count];
		var phase1Options = new ParallelOptions
		{
			MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, MaxHashParallelism),
			CancellationToken = ct,
		};
		await Parallel.ForEachAsync(Enumerable.Range(0, inputs.Count), phase1Options, async (i, innerCt) =>
		{
			var input = inputs[i];
			if (LogTypeDetector.HasDeterministicLabel(input.BaseFormat))
			{
				deterministicLabel[i] = true;
				return;
			}

			if (PanTsfPathClassifier.TryClassify(input.FilePath) is not null)
			{
				deterministicLabel[i] = true;
				return;
			}

			var sample = await detector.ReadInitialSampleAsync(input.FilePath, innerCt).ConfigureAwait(false);
			// An empty sample leaves the key null, so the source becomes a singleton group and is
			// not flagged deterministic.
			if (sample.Count == 0)
			{
				return;
			}

			samples[i] = sample;
			try
			{
				shapeKeys[i] = computeShapeKey(input.BaseFormat, sample);
			}
			catch (RegexMatchTimeoutException)
			{
				// On timeout the key stays null. Masked text that is only partly masked could
				// otherwise land in the wrong group.
				shapeKeys[i] = null;
			}
		}).ConfigureAwait(false);

		// Phase 2: sequential grouping in input order (shape key -> member
		// indices). The first member of a group is its representative;
		// null-key sources stay singleton groups, never shared with another
		// source, and carry their deterministic flag.
		var groupsByKey = new Dictionary<string, List<int>>(StringComparer.Ordinal);
		// Groups are kept in first-seen input order; groupsByKey only looks up the shared member
		// lists.
		var groups = new List<ShapeGroup>();
		int persistentHits = 0;
		for (int i = 0; i < inputs.Count; i++)
		{
			var key = shapeKeys[i];
			if (key is null)
			{
				// Each null-key source gets its own group and is never merged; only these groups
				// can carry the deterministic flag.
				groups.Add(new ShapeGroup(null, [i], Deterministic: deterministicLabel[i]));
				continue;
			}

			if (groupsByKey.TryGetValue(key, out var members))
			{
				members.Add(i);
				continue;
			}

			var newMembers = new List<int>(1) { i };
			groupsByKey[key] = newMembers;
			groups.Add(new ShapeGroup(key, newMembers));
		}

		// Counts keyed shapes only; null-key singletons are left out.
		int uniqueShapes = groupsByKey.Count;

		// Phase 3: one detector call per group, at most llmWidth at a time.
		// Groups whose call throws or is skipped are queued for retry.
		int detectorCalls = 0;
		int llmCalls = 0;
		int deterministicCalls = 0;
		int cacheHits = 0;
		var failedGroups = new ConcurrentQueue<ShapeGroup>();
		var phase2Options = new ParallelOptions
		{
			MaxDegreeOfParallelism = llmWidth,
			CancellationToken = ct,
		};
		// Groups run at most llmWidth at a time. A cancellation is rethrown and not queued, so it
		// ends the run.
		await Parallel.ForEachAsync(groups, phase2Options, async (group, innerCt) =>
		{
			// The first member is the lowest input index, because members are added in input
			// order.
			int slot = group.Members[0];
			var representative = inputs[slot];
			// A shape labelled by an earlier run is served from the persistent cache: no detector
			// call, and every member counts as a cache hit.
			if (!group.Deterministic && group.ShapeKey is { } shapeKey && persistentCache is not null
				&& await persistentCache.GetAsync(shapeKey, innerCt).ConfigureAwait(false) is { } known)
			{
				FanOut(group, new LogTypeResult(known.Label, string.Empty, known.Confidence), onSourceCompleted, inputs, false, fromPersistentCache: true);
				Interlocked.Increment(ref persistentHits);
				Interlocked.Add(ref cacheHits, group.Members.Count);
				return;
			}

			// every detector entry counts exactly once, under
			// exactly one mode.
			Interlocked.Increment(ref detectorCalls);
			if (group.Deterministic)
			{
				Interlocked.Increment(ref deterministicCalls);
			}
			else
			{
				Interlocked.Increment(ref llmCalls);
			}

			try
			{
				var result = await detector.DetectAsync(representative.FilePath, representative.BaseFormat, samples[slot], innerCt).ConfigureAwait(false);
				string? hitReason = result.SkipReason;
				// A result with a skip reason counts as a failure: nothing is fanned out yet and
				// the group waits for the retry.
				if (!string.IsNullOrEmpty(hitReason))
				{
					failedGroups.Enqueue(group);
					return;
				}

				await ShareSuccessAsync(group, inputs, result, persistentCache, onSourceCompleted, ct).ConfigureAwait(false);
				// Every member except the representative counts as a cache hit, e.g. a group of 5
				// adds 4.
				Interlocked.Add(ref cacheHits, group.Members.Count - 1);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// The first exception is kept so that a later failure without an exception can
				// still report it.
				failedGroups.Enqueue(group with { FirstException = ex });
			}
		}).ConfigureAwait(false);

		// Failure retry is sequential, group by group, in the order the
		// failures were queued, each through its representative (the dedupe
		// must not re-burst a rate-limited endpoint). Every retried detector
		// attempt counts as a detector call.
		int retriedShapes = 0;
		int failedShapes = 0;
		// The queue is read only after the parallel loop has ended, so a plain loop and non-atomic
		// counters are enough here.
		foreach (var group in failedGroups)
		{
			ct.ThrowIfCancellationRequested();
			retriedShapes++;
			int slot = group.Members[0];
			var representative = inputs[slot];
			Interlocked.Increment(ref detectorCalls);
			if (group.Deterministic)
			{
				deterministicCalls++;
			}
			else
			{
				llmCalls++;
			}

			try
			{
				var result = await detector.DetectAsync(representative.FilePath, representative.BaseFormat, samples[slot], ct).ConfigureAwait(false);
				string? reason = result.SkipReason;
				if (!string.IsNullOrEmpty(reason))
				{
					failedShapes++;
					// A second skip fails every member but still hands them the result, with the
					// exception kept from the first attempt or one built from the skip reason.
					FanOut(group, result, onSourceCompleted, inputs, true, group.FirstException ?? new InvalidOperationException(reason));
				}
				else
				{
					await ShareSuccessAsync(group, inputs, result, persistentCache, onSourceCompleted, ct).ConfigureAwait(false);
				}
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				failedShapes++;
				FanOut(group, null, onSourceCompleted, inputs, true, ex);
			}

			// Counted whatever the retry outcome was, including failed groups.
			cacheHits += group.Members.Count - 1;
		}

		return new DetectionDedupeReport(
			Sources: inputs.Count,
			UniqueShapes: uniqueShapes,
			DetectorCalls: detectorCalls,
			LlmCalls: llmCalls,
			DeterministicCalls: deterministicCalls,
			CacheHits: cacheHits,
			PersistentHits: persistentHits,
			RetriedShapes: retriedShapes,
			FailedShapes: failedShapes);
	}

	private sealed record ShapeGroup(string? ShapeKey, List<int> Members, bool Deterministic = false, Exception? FirstException = null);

	/// <summary>
	/// Success path: fan the representative's inner label out, then (when a
	/// persistent cache is configured, the group has a shape key and the
	/// label carries positive confidence) write it back so a later run can
	/// reuse it.
	/// </summary>
	private static async Task ShareSuccessAsync(ShapeGroup group, IReadOnlyList<DetectionDedupeInput> inputs, LogTypeResult result, IDetectionLabelCache? persistentCache, Action<int, DetectionDedupeOutcome> onSourceCompleted, CancellationToken ct)
	{
		// Members are told before the cache write, so a failure in PutAsync comes after the
		// callbacks have run.
		FanOut(group, result, onSourceCompleted, inputs, false);
		if (persistentCache is null)
		{
			return;
		}

		string? sk = group.ShapeKey;
		if (sk is null)
		{
			return;
		}

		string? representativeLabel = result.LogType;
		// Labels that are empty or have zero confidence are still shared with members but never
		// stored.
		if (string.IsNullOrEmpty(representativeLabel) || result.Confidence <= 0.0)
		{
			return;
		}

		await persistentCache.PutAsync(sk, representativeLabel, result.Confidence, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Fan-out: every member receives the representative's
	/// <see cref="DetectionDedupeOutcome.Result"/>, in member order;
	/// non-representative members also carry the representative's path.
	/// </summary>
	private static void FanOut(
		ShapeGroup group,
		LogTypeResult? result,
		Action<int, DetectionDedupeOutcome> onSourceCompleted,
		IReadOnlyList<DetectionDedupeInput> inputs,
		bool failed,
		Exception? exception = null,
		bool fromPersistentCache = false)
	{
		string representativePath = inputs[group.Members[0]].FilePath;
		for (int Index = 0; Index < group.Members.Count; Index++)
		{
			int inputIndex = group.Members[Index];
			// Only the representative gets a null FilePath; the others point at the file whose
			// detection they share.
			bool isRepresentative = Index == 0;
			onSourceCompleted(
				inputIndex,
				new DetectionDedupeOutcome(
					result,
					group.ShapeKey,
					SharedFromPath: isRepresentative ? null : representativePath,
					FromPersistentCache: fromPersistentCache,
					Failed: failed,
					Exception: failed ? (exception ?? group.FirstException) : null,
					FamilySize: group.Members.Count));
		}
	}
}
