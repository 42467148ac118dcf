namespace Garneno.App.Operations;

using System;
using System.Threading;

/// <summary>
/// Wraps an <see cref="IProgress{T}"/> to suppress decreasing
/// <see cref="OperationProgress{T}.OverallPercent"/> values.
///
/// <para>
/// Multi-threaded audit workflows report progress from a worker pool,
/// so a caller can observe the overall percent rise and then fall back
/// when reports arrive out of order.
/// The Progress tab's bar should never appear to move backwards, so the
/// highest value seen so far is kept and substituted on any later, lower
/// report.
/// </para>
///
/// <para>
/// N.B. Lock required: the progress object may be touched from multiple
/// worker threads concurrently. Every update of the high-water mark goes
/// through the lock to keep it consistent.
/// </para>
/// </summary>
internal sealed class MonotonicProgress<TStage> : IProgress<OperationProgress<TStage>>
	where TStage : struct, Enum
{
	private IProgress<OperationProgress<TStage>> _inner;
	private readonly Lock _gate = new();
	/// <summary>
	/// Starts at 0, so a negative first report is forwarded as 0.
	/// </summary>
	private double _maxOverallPercent;

	public MonotonicProgress(IProgress<OperationProgress<TStage>> inner)
	{
		_inner = inner;
	}

	public void Report(OperationProgress<TStage> value)
	{
		ArgumentNullException.ThrowIfNull(value);

		double effective;
		using (_gate.EnterScope())
		{
			// For reports of 40, 35 and 50, the forwarded values are 40, 40 and 50.
			effective = Math.Max(_maxOverallPercent, value.OverallPercent);
			_maxOverallPercent = effective;
		}

		// N.B. Forward outside the lock so a synchronous observer (test
		// harness, headless Send) can take its own locks without deadlock.
		var forwarded = effective <= value.OverallPercent
			? value
			: value with { OverallPercent = effective };

		// A report that is not lower is forwarded as the same instance. A lower one is replaced by
		// a copy that differs only in OverallPercent.
		_inner.Report(forwarded);
	}
}
