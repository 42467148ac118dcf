using System.Collections.Concurrent;
using System.Text.Json;
using Garneno.Llm.ModelCatalog;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm.Pricing;

public sealed class CatalogPricingResolver : IModelPricingResolver
{
    private readonly ModelCatalogLoader _loader;
    private Dictionary<string, ModelRates>? _ratesByWireId;
    private ConservativeCeilingRates? _conservativeCeilingRates;
    private DateTimeOffset _catalogUpdatedUtc;
    private readonly Lock _lock = new();

    public CatalogPricingResolver(ModelCatalogLoader loader)
    {
        ArgumentNullException.ThrowIfNull(loader);
        _loader = loader;
    }

    public DateTimeOffset CatalogUpdatedUtc
    {
        get
        {
            EnsureLoaded();
            return _catalogUpdatedUtc;
        }
    }

    public string SourceLabel => "models.json catalog";

    public ConservativeCeilingRates? ConservativeCeilingRates
    {
        get
        {
            EnsureLoaded();
            return _conservativeCeilingRates;
        }
    }

    /// <summary>
    /// Cached input is priced at a tenth of input. For example, an input price of 3.00 per 1M gives
    /// 0.30.
    /// </summary>
    public static readonly decimal CachedInputDiscount = 0.1m;

    public ModelRates? Resolve(string wireModelId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wireModelId);

        // Never silently price a display id against nothing — throw instead, so the
        // *caller* is the one that must supply a real wire id.
        if (wireModelId.Contains('[', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"'{wireModelId}' is a display id — normalise through ModelIdConventions.ToWireId before resolving pricing. A display id must never reach the resolver (#784 class).",
                nameof(wireModelId));
        }

        EnsureLoaded();
        return _ratesByWireId!.TryGetValue(wireModelId, out var rates) ? rates : null;
    }

    private void EnsureLoaded()
    {
        // The lock is taken on every read, including after loading.
        lock (_lock)
        {
            // _ratesByWireId is assigned last, so a non-null map means all fields are set. If Load
            // throws, it stays null and the next call tries again.
            if (_ratesByWireId is not null)
            {
                return;
            }

            // Catalogue entries are keyed by DISPLAY id in the catalog file;
            // the resolver's lookup key is the wire id, so the dictionary is
            // built keyed by each entry's wire id.
            var catalog = _loader.Load();
            var map = new Dictionary<string, ModelRates>(StringComparer.Ordinal);

            foreach (var (_, provider) in catalog.Providers)
            {
                foreach (var model in provider.Models)
                {
                    // Models missing either price are left out, so Resolve returns null for them.
                    if (model.InputPricePer1M is not { } input
                        || model.OutputPricePer1M is not { } output)
                    {
                        continue;
                    }

                    var wireId = ModelIdConventions.ToWireId(model.Id);
                    // Ids that collapse to an empty wire id are skipped and cannot be resolved.
                    if (wireId.Length == 0)
                    {
                        continue;
                    }

                    // Exact-wire-id entries (no [NNN] prefix on the catalog
                    // key) always beat prefixed ones when both names happen
                    // to collapse to the same wire id. Tie-breaking the
                    // first/last-write semantics here keeps the resolver
                    // deterministic against catalogs that carry both forms.
                    var isExactWire = string.Equals(model.Id, wireId, StringComparison.Ordinal);
                    // A prefixed entry only fills an empty slot, while an exact entry always
                    // overwrites it. The result therefore does not depend on catalog order unless
                    // two entries of the same kind collide.
                    if (!map.ContainsKey(wireId) || isExactWire)
                    {
                        map[wireId] = new ModelRates(
                            wireId,
                            input,
                            output,
                            input * CachedInputDiscount,
                            catalog.UpdatedUtc,
                            SourceLabel);
                    }
                }
            }

            // Input and output maxima are taken on their own, so the ceiling may combine rates
            // from two different models. With an empty map there is no ceiling.
            _conservativeCeilingRates = map.Count == 0
                ? null
                : new ConservativeCeilingRates(
                    map.Values.Max(r => r.InputUsdPer1M),
                    map.Values.Max(r => r.OutputUsdPer1M),
                    catalog.UpdatedUtc,
                    SourceLabel);
            _catalogUpdatedUtc = catalog.UpdatedUtc;
            _ratesByWireId = map;
        }
    }
}
