using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garneno.App.Operations;

/// <summary>
/// Shared <c>ComputeOverallPercent</c> formula driven by a generic stage-weight
/// dictionary: overall progress is the full weight of every stage preceding the
/// current one plus the current stage's weight scaled by its completion.
/// </summary>
/// <remarks>
/// <para>
/// The helper is policy-free: callers own the stage list and the weights.
/// The helper only owns the math.
/// </para>
/// </remarks>
/// <typeparam name="TStage">Stage enum.</typeparam>
public sealed class StageWeightTable<TStage> where TStage : struct, Enum {

	private readonly Dictionary<TStage, double> _weights;
	private readonly TStage[] _orderedStages;

	/// <summary>
	/// Initialises a new instance bound to the supplied stage list and weight dictionary.
	/// </summary>
	/// <param name="orderedStages">Stages in execution order. Defines iteration order for <see cref="ComputeOverallPercent"/>.</param>
	/// <param name="weights">Per-stage weight (non-negative, sum = 100). Stages missing from the dictionary contribute 0.</param>
	public StageWeightTable(IReadOnlyList<TStage> orderedStages, IReadOnlyDictionary<TStage, double> weights) {
		ArgumentNullException.ThrowIfNull(orderedStages);
		ArgumentNullException.ThrowIfNull(weights);

		double sum = 0d;
		// Every dictionary entry counts toward the sum, including stages absent from the ordered
		// list, whose weight then never appears in the result.
		foreach ((TStage _, double w) in weights) {
			if (w < 0d) throw new ArgumentException("Stage weights must be non-negative.", nameof(weights));
			sum += w;
		}
		// The tolerance absorbs floating-point rounding, so weights such as 33.33, 33.33 and 33.34
		// are accepted.
		if (Math.Abs(sum - 100d) > 0.01d) {
			throw new ArgumentException($"Stage weights must sum to 100; got {sum.ToString("F2", CultureInfo.InvariantCulture)}.", nameof(weights));
		}

		// Both inputs are copied, so later changes by the caller do not alter the table.
		_orderedStages = orderedStages.ToArray();
		_weights = new Dictionary<TStage, double>(weights);
	}

	/// <summary>Returns the declared weight for <paramref name="stage"/>, or 0 when the stage is not registered.</summary>
	public double WeightOf(TStage stage) => _weights.TryGetValue(stage, out double w) ? w : 0d;

	/// <summary>
	/// Computes the overall pipeline percent from weighted stage progress.
	/// </summary>
	/// <param name="currentStage">Stage currently running (or last completed).</param>
	/// <param name="stagePercent">
	/// <paramref name="currentStage"/>-completion fraction in <c>[0, 100]</c>.
	/// Stages preceding <paramref name="currentStage"/> on the
	/// <c>orderedStages</c> list contribute their full weight; the current
	/// stage contributes <c>weight × stagePercent / 100</c>. Out-of-range values
	/// are clamped to <c>[0, 100]</c>.
	/// </param>
	/// <returns>Cumulative percent in <c>[0, 100]</c>.</returns>
	public double ComputeOverallPercent(TStage currentStage, double stagePercent) {
		double partial = Math.Clamp(stagePercent, 0d, 100d);
		double accumulated = 0d;

		foreach (TStage s in _orderedStages) {
			if (EqualityComparer<TStage>.Default.Equals(s, currentStage)) {
				// With weights 20, 50 and 30, running the second stage at 40% gives 20 + 50 × 0.4
				// = 40. Stages after the current one contribute nothing.
				accumulated += WeightOf(s) * (partial / 100d);
				break;
			}
			// If currentStage is not in the list, the loop never breaks and the result is the full
			// weight of every listed stage.
			accumulated += WeightOf(s);
		}
		// The sum may exceed 100 slightly within the tolerance, or more when a stage is listed
		// twice.
		return Math.Clamp(accumulated, 0d, 100d);
	}

}
