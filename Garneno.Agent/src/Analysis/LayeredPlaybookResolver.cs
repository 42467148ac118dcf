/*
 * Finds the playbook for a detector label by asking each playbook layer in ascending numeric Kind
 * order and returning the first non-null playbook. The constructor sorts the layers once, and
 * Resolve and GetByKey then walk that same ordered list, so a layer with a lower Kind value
 * shadows the ones after it.
 */
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Default <see cref="IAnalysisPlaybookResolver"/>: consults the registered
/// <see cref="IPlaybookLayer"/> implementations in <see cref="PlaybookLayerKind"/>
/// order and returns the first match, tagged with the serving
/// layer.
/// </summary>
public sealed class LayeredPlaybookResolver : IAnalysisPlaybookResolver
{
	private readonly IReadOnlyList<IPlaybookLayer> _layers;

	public LayeredPlaybookResolver(IEnumerable<IPlaybookLayer> layers)
	{
		ArgumentNullException.ThrowIfNull(layers);

		var ordered = new List<IPlaybookLayer>();
		// OrderBy is stable, so layers that share a Kind keep the order they were registered in.
		ordered.AddRange(layers.OrderBy(layer => (int)layer.Kind));
		_layers = ordered.AsReadOnly();
	}

	public IReadOnlyList<string> LayerNames
	{
		get
		{
			var names = new List<string>();
			names.AddRange(_layers.Select(layer => layer.Kind.ToString()));
			return names.AsReadOnly();
		}
	}

	public LayeredPlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.8)
	{
		ArgumentNullException.ThrowIfNull(detectorLabel);

		// The confidence gate runs before normalizing, so no layer is consulted on a low score;
		// for example, 0.75 against 0.8 gives the reason "below confidence 0.75<0.8".
		if (confidence < confidenceThreshold)
		{
			return new LayeredPlaybookResolution(
				Playbook: null,
				Reason: string.Create(System.Globalization.CultureInfo.InvariantCulture, $"below confidence {confidence:0.##}<{confidenceThreshold:0.##}"));
		}

		var normalized = EmbeddedAnalysisPlaybookRegistry.Normalize(detectorLabel);
		if (normalized.Length == 0)
		{
			return new LayeredPlaybookResolution(Playbook: null, Reason: "no layer matched (empty label)");
		}

		foreach (var layer in _layers)
		{
			// Layers receive the normalized label, and the winning layer's reason is prefixed with
			// its Kind.
			var resolution = layer.Resolve(normalized, confidence, confidenceThreshold);
			var playbook = resolution.Playbook;
			if (playbook is not null)
			{
				return new LayeredPlaybookResolution(
					Playbook: playbook,
					Reason: string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{layer.Kind}: {resolution.Reason}"),
					ResolvedBy: layer.Kind);
			}
		}

		return new LayeredPlaybookResolution(Playbook: null, Reason: "no layer matched");
	}

	public AnalysisPlaybook? GetByKey(string key)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key);

		foreach (var layer in _layers)
		{
			// Unlike Resolve, the key is passed as given, without normalizing or a confidence
			// check.
			var playbook = layer.GetByKey(key);
			if (playbook is not null)
			{
				return playbook;
			}
		}

		return null;
	}
}
