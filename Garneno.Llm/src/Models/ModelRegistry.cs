using Garneno.Llm.Anthropic;
using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm.Models;

/// <summary>
/// Merges model rows from every source into one snapshot per provider. Providers
/// enumerate at runtime and replay what they surfaced into this service;
/// controllers query by model id without caring whether the row came from the
/// curated catalog, an out-of-band catalog, the enumeration cache or a user override.
/// </summary>
/// <remarks>
/// <para>
/// Storage is four partitions keyed by (provider, model-id): curated catalog,
/// out-of-band catalog, enumerated rows and user overrides. Snapshots are rebuilt
/// lazily after any partition changes.
/// </para>
/// <para>
/// <b>Merge runs per field.</b> The contributions for a model are ordered by
/// descending provenance; each field takes the first non-null value in that order
/// and records that source's provenance in the row's provenance chain.
/// </para>
/// <para>
/// <b>Conservative synthesis only fires when no source supplied a value.</b>
/// Every merged model gets non-null values for context window, max output,
/// thinking mode, thinking budgets and effort floor; tool use, vision, sampling and
/// structured output flags are filled in for Anthropic models. Any synthesized field
/// adds <see cref="ModelProvenance.SynthesizedConservative"/> to the row's
/// provenance chain.
/// </para>
/// <para>
/// <b>One row per wire model.</b> The merge contributes fields, never multiplies
/// rows for the same (provider, id).
/// </para>
/// </remarks>
public sealed class ModelRegistry : IModelRegistry
{
    private static readonly string[] CacheProviderKeys =
    [
        "Anthropic",
        "Gemini",
        "openai-compatible",
        "HuggingFace"
    ];

    /// <summary>Conservative effort floor when no layer surfaced one.</summary>
    private static readonly IReadOnlyList<string> ConservativeEffortFloor = ["low", "medium", "high"];

    private readonly ModelCatalogLoader _catalogLoader;
    private readonly ModelCacheStore? _cache;
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, IReadOnlyList<ModelEntry>> _enumerated = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<ModelEntry>> _userOverrides = new(System.StringComparer.Ordinal);
    private ModelCatalog.ModelCatalog? _outOfBand;
    private ModelCatalog.ModelCatalog? _curated;
    private bool _curatedLoadAttempted;
    private readonly Dictionary<string, IReadOnlyList<RegisteredModel>> _snapshots = new(System.StringComparer.Ordinal);

    /// <summary>Create a registry. <paramref name="cache"/> is optional — when omitted, <see cref="RefreshFromCacheAsync"/> is a no-op.</summary>
    public ModelRegistry(ModelCatalogLoader catalogLoader, ModelCacheStore? cache = null)
    {
        System.ArgumentNullException.ThrowIfNull(catalogLoader);
        _catalogLoader = catalogLoader;
        _cache = cache;
    }

    /// <summary>Fires whenever a backing storage mutates and existing snapshots have been invalidated.</summary>
    public event System.EventHandler? Changed;

    /// <summary>Return every registered model for the provider. Snapshot memoised so repeated calls reuse the same merged rows.</summary>
    public IReadOnlyList<RegisteredModel> ModelsFor(string providerId)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        string key = NormalizeProviderKey(providerId);
        using (_gate.EnterScope())
        {
            // Snapshots are cached per normalized key until an ingest clears them all. Repeated
            // calls return the same list instance.
            if (_snapshots.TryGetValue(key, out IReadOnlyList<RegisteredModel>? cached))
                return cached;

            IReadOnlyList<RegisteredModel> merged = BuildSnapshot(key);
            _snapshots[key] = merged;
            return merged;
        }
    }

    /// <summary>
    /// Resolve a single model row for the provider — an exact id match wins, then a
    /// wire-id equivalent match. Returns null when the registry has no candidate.
    /// </summary>
    public RegisteredModel? Find(string providerId, string displayOrWireId)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        if (string.IsNullOrEmpty(displayOrWireId))
            return null;

        IReadOnlyList<RegisteredModel> snapshot = ModelsFor(providerId);
        foreach (RegisteredModel entry in snapshot)
        {
            // An exact ordinal match across the whole snapshot is tried before any wire-id
            // equivalence. This keeps an equivalent row earlier in the list from shadowing an
            // exact match.
            if (global::System.StringComparer.Ordinal.Equals(entry.Entry.Id, displayOrWireId))
                return entry;
        }
        foreach (RegisteredModel entry in snapshot)
        {
            if (ModelIdConventions.WireIdEquals(entry.Entry.Id, displayOrWireId))
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Hydrate Enumerated-provenance rows from the on-disk cache. Providers whose
    /// cache entry cannot be read are skipped. Fires <see cref="Changed"/> when the
    /// enumerated rows actually changed.
    /// </summary>
    public async Task RefreshFromCacheAsync(CancellationToken cancellationToken = default)
    {
        if (_cache is null)
            return;

        bool changed = false;
        foreach (string providerKey in CacheProviderKeys)
        {
            CachedModelEntry? cached;
            try
            {
                cached = await _cache.GetAsync(providerKey, cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                continue;
            }

            // A cache entry that is missing or empty is skipped rather than ingested. Previously
            // enumerated rows for that provider therefore stay in place.
            if (cached?.Models.Count > 0)
                changed |= IngestEnumerationCore(providerKey, cached.Models);
        }

        // One Changed event covers all providers refreshed in this pass.
        if (changed)
            Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Store the models a provider enumerated at runtime. Fires <see cref="Changed"/> when they differ from what was stored.</summary>
    public void IngestEnumeration(string providerId, IReadOnlyList<ModelEntry> models)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        System.ArgumentNullException.ThrowIfNull(models);
        if (IngestEnumerationCore(providerId, models))
            Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Adopt an out-of-band catalog, but only when it is newer than both the curated and the current out-of-band catalog.</summary>
    public void IngestOutOfBandCatalog(ModelCatalog.ModelCatalog catalog)
    {
        System.ArgumentNullException.ThrowIfNull(catalog);
        using (_gate.EnterScope())
        {
            // A missing or unloadable catalog counts as MinValue, so any dated catalog beats it.
            System.DateTimeOffset curatedUpdated = TryGetCurated()?.UpdatedUtc ?? System.DateTimeOffset.MinValue;
            System.DateTimeOffset outOfBandUpdated = _outOfBand?.UpdatedUtc ?? System.DateTimeOffset.MinValue;
            // An incoming catalog must be strictly newer than both existing catalogs. An equal
            // timestamp is rejected, so a catalog re-delivered with the same timestamp causes no
            // invalidation or Changed event.
            if (catalog.UpdatedUtc <= curatedUpdated || catalog.UpdatedUtc <= outOfBandUpdated)
                return;

            _outOfBand = catalog;
            _snapshots.Clear();
        }
        // Changed is raised outside the lock, so handlers may call back into the registry without
        // re-entering _gate while it is held.
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Replace the user overrides for the provider.</summary>
    public void IngestUserOverrides(string providerId, IReadOnlyList<ModelEntry> models)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        System.ArgumentNullException.ThrowIfNull(models);
        string key = NormalizeProviderKey(providerId);
        using (_gate.EnterScope())
        {
            _userOverrides[key] = [.. models];
            _snapshots.Clear();
        }
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Keys are trimmed and lower-cased, so "Anthropic" and " anthropic " share one partition.
    /// The provider type "OpenAiCompatible" maps to "openai-compatible", the catalog's spelling.
    /// </summary>
    internal static string NormalizeProviderKey(string providerId)
    {
        string key = providerId.Trim().ToLowerInvariant();
        if (!string.Equals(key, "openaicompatible", System.StringComparison.Ordinal))
            return key;
        return "openai-compatible";
    }

    /// <summary>
    /// Only id, sizes, effective thinking mode and tier are compared, and entries are compared by
    /// position. Changes in other fields, such as price or vision, are not detected and do not
    /// replace the stored rows. Reordering the same models counts as a change.
    /// </summary>
    private static bool EnumerationsEquivalent(IReadOnlyList<ModelEntry> left, IReadOnlyList<ModelEntry> right)
    {
        if (left.Count != right.Count)
            return false;

        for (int i = 0; i < left.Count; i++)
        {
            ModelEntry l = left[i];
            ModelEntry r = right[i];
            if (!string.Equals(l.Id, r.Id, System.StringComparison.Ordinal)
                || l.ContextWindowTokens != r.ContextWindowTokens
                || l.MaxOutputTokens != r.MaxOutputTokens
                || l.EffectiveThinkingMode != r.EffectiveThinkingMode
                || !string.Equals(l.Tier, r.Tier, System.StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    private bool IngestEnumerationCore(string providerId, IReadOnlyList<ModelEntry> models)
    {
        string key = NormalizeProviderKey(providerId);
        using (_gate.EnterScope())
        {
            if (_enumerated.TryGetValue(key, out IReadOnlyList<ModelEntry>? existing) && EnumerationsEquivalent(existing, models))
                return false;

            // The incoming list is copied, so later changes the caller makes to its own list do
            // not affect the stored rows.
            _enumerated[key] = [.. models];
            _snapshots.Clear();
            return true;
        }
    }

    /// <summary>
    /// Loading is tried once. After a failed load the curated catalog stays null for the life of
    /// the registry, with no retry. Callers hold _gate, which guards these fields.
    /// </summary>
    private ModelCatalog.ModelCatalog? TryGetCurated()
    {
        if (!_curatedLoadAttempted)
        {
            _curatedLoadAttempted = true;
            try
            {
                _curated = _catalogLoader.Load();
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException or System.Text.Json.JsonException)
            {
                _curated = null;
            }
        }
        return _curated;
    }

    private List<RegisteredModel> BuildSnapshot(string key)
    {
        IReadOnlyList<ModelEntry> curated = RowsFor(TryGetCurated(), key);
        IReadOnlyList<ModelEntry> outOfBand = RowsFor(_outOfBand, key);
        IReadOnlyList<ModelEntry> enumerated = _enumerated.TryGetValue(key, out IReadOnlyList<ModelEntry>? enumeratedRows)
            ? enumeratedRows
            : System.Array.Empty<ModelEntry>();
        IReadOnlyList<ModelEntry> overrides = _userOverrides.TryGetValue(key, out IReadOnlyList<ModelEntry>? overrideRows)
            ? overrideRows
            : System.Array.Empty<ModelEntry>();

        Dictionary<string, List<(ModelProvenance Provenance, ModelEntry Entry)>> byId = new(System.StringComparer.Ordinal);
        List<string> order = [];

        // Insertion order here sets the order of rows in the snapshot: ids first seen out-of-band
        // come first, then curated, enumerated and override rows. Precedence is not decided here;
        // MergeContributions ranks by provenance.
        foreach (ModelEntry entry in outOfBand)
            AddContribution(entry, entry.IsPlaceholder ? ModelProvenance.Placeholder : ModelProvenance.OutOfBand);
        foreach (ModelEntry entry in curated)
            AddContribution(entry, entry.IsPlaceholder ? ModelProvenance.Placeholder : ModelProvenance.Curated);
        foreach (ModelEntry entry in enumerated)
            AddContribution(entry, ModelProvenance.Enumerated);
        foreach (ModelEntry entry in overrides)
            AddContribution(entry, ModelProvenance.UserOverride);

        List<RegisteredModel> snapshot = new(order.Count);
        foreach (string id in order)
            snapshot.Add(MergeContributions(key, id, byId[id]));

        MarkLatestPerFamily(snapshot);
        return snapshot;

        void AddContribution(ModelEntry entry, ModelProvenance provenance)
        {
            if (!byId.TryGetValue(entry.Id, out List<(ModelProvenance Provenance, ModelEntry Entry)>? contributions))
            {
                contributions = [];
                byId[entry.Id] = contributions;
                order.Add(entry.Id);
            }
            contributions.Add((provenance, entry));
        }
    }

    /// <summary>
    /// A family's newest version is the highest found by CompareVersions. Every row whose version
    /// compares equal to it is marked latest, so ties mark several rows in that family.
    /// </summary>
    private static void MarkLatestPerFamily(List<RegisteredModel> snapshot)
    {
        Dictionary<string, IReadOnlyList<long>> latestByFamily = new(System.StringComparer.Ordinal);
        foreach (RegisteredModel model in snapshot)
        {
            string family = ModelFamily.FamilyOf(model.Entry.Id);
            IReadOnlyList<long> version = ModelFamily.VersionOf(model.Entry.Id);
            if (!latestByFamily.TryGetValue(family, out IReadOnlyList<long>? latest) || ModelFamily.CompareVersions(version, latest) > 0)
                latestByFamily[family] = version;
        }

        for (int i = 0; i < snapshot.Count; i++)
        {
            RegisteredModel model = snapshot[i];
            IReadOnlyList<long> latest = latestByFamily[ModelFamily.FamilyOf(model.Entry.Id)];
            bool isLatest = ModelFamily.CompareVersions(ModelFamily.VersionOf(model.Entry.Id), latest) == 0;
            // The row is replaced only when the flag differs, because RegisteredModel is immutable
            // and is updated through a with expression.
            if (isLatest != model.IsLatestInFamily)
                snapshot[i] = model with { IsLatestInFamily = isLatest };
        }
    }

    private static IReadOnlyList<ModelEntry> RowsFor(ModelCatalog.ModelCatalog? catalog, string key)
    {
        if (catalog is null)
            return System.Array.Empty<ModelEntry>();

        if (!catalog.Providers.TryGetValue(key, out ProviderEntry? provider))
            return System.Array.Empty<ModelEntry>();

        return provider.Models;
    }

    private static RegisteredModel MergeContributions(string providerKey, string id, List<(ModelProvenance Provenance, ModelEntry Entry)> contributions)
    {
        // Sorting by descending provenance makes every Pick below take the highest-ranked non-null
        // value. OrderByDescending is a stable sort, so contributions with equal provenance stay
        // in insertion order: out-of-band before curated, for example, when both are Placeholder.
        List<(ModelProvenance Provenance, ModelEntry Entry)> ordered = contributions.OrderByDescending(c => (int)c.Provenance).ToList();
        HashSet<ModelProvenance> sources = [];

        string displayName = Pick<string?>(e => string.IsNullOrEmpty(e.DisplayName) ? null : e.DisplayName) ?? id;
        decimal? inputPrice = Pick(e => e.InputPricePer1M);
        decimal? outputPrice = Pick(e => e.OutputPricePer1M);
        // Zero or negative sizes count as missing so that lower sources can supply them. If no
        // source has a positive value, GetValueOrDefault gives 0, and the synthesis below replaces
        // it.
        int contextWindow = Pick<int?>(e => e.ContextWindowTokens > 0 ? e.ContextWindowTokens : null).GetValueOrDefault();
        int maxOutput = Pick<int?>(e => e.MaxOutputTokens > 0 ? e.MaxOutputTokens : null).GetValueOrDefault();
        // A row without an explicit mode but with the legacy SupportsExtendedThinking flag counts
        // as Optional. A row with neither yields null and falls through to the next source.
        ThinkingMode? thinkingMode = Pick<ThinkingMode?>(e => e.ThinkingMode ?? (e.SupportsExtendedThinking ? ThinkingMode.Optional : null));
        int? maxThinkingBudget = Pick(e => e.MaxThinkingBudgetTokens);
        int? defaultThinkingBudget = Pick(e => e.DefaultThinkingBudgetTokens);
        IReadOnlyList<string>? effortLevels = Pick(e => e.SupportedEffortLevels);
        bool? supportsToolUse = Pick(e => e.SupportsToolUse);
        bool? supportsVision = Pick(e => e.SupportsVision);
        bool? supportsSampling = Pick(e => e.SupportsSamplingParams);
        bool? structuredOutputs = Pick(e => e.StructuredOutputs);
        // "unknown" is treated as missing, so a real tier from a lower source wins over it. The
        // result is "unknown" again only when no source has a tier.
        string tier = Pick<string?>(e => string.Equals(e.Tier, "unknown", System.StringComparison.Ordinal) ? null : e.Tier) ?? "unknown";
        bool? deprecated = Pick(e => e.Deprecated);
        System.DateTimeOffset? retiresUtc = Pick(e => e.RetiresUtc);
        int? cacheMinTokens = Pick(e => e.CacheMinTokens);

        bool isAnthropic = string.Equals(providerKey, "anthropic", System.StringComparison.Ordinal);
        bool synthesized = false;

        if (contextWindow <= 0)
        {
            contextWindow = 200000;
            synthesized = true;
        }
        if (maxOutput <= 0)
        {
            maxOutput = 4096;
            synthesized = true;
        }
        if (effortLevels is null)
        {
            effortLevels = ConservativeEffortFloor;
            synthesized = true;
        }
        if (supportsToolUse is null && isAnthropic)
        {
            supportsToolUse = true;
            synthesized = true;
        }
        if (supportsVision is null && isAnthropic)
        {
            supportsVision = true;
            synthesized = true;
        }
        if (supportsSampling is null && isAnthropic)
        {
            // Sampling is on unless the id belongs to a generation whose sampling parameters were
            // removed.
            supportsSampling = !AnthropicSamplingCapability.IsRemovedGeneration(id);
            synthesized = true;
        }
        if (structuredOutputs is null && isAnthropic)
        {
            structuredOutputs = AnthropicStructuredOutputCapability.IsSupportedFamily(id);
            synthesized = true;
        }
        // Thinking mode must be settled before the budgets, because the budgets below are filled
        // only when thinking is not Off.
        if (thinkingMode is null)
        {
            thinkingMode = isAnthropic ? InferAnthropicFamilyMode(id) : ThinkingMode.Off;
            synthesized = true;
        }

        // Budgets are dropped from the merged row when thinking is Off, even if a source supplied
        // them. This keeps an Off model from carrying budget values.
        bool supportsThinking = thinkingMode != ThinkingMode.Off;
        if (supportsThinking && maxThinkingBudget is null)
        {
            maxThinkingBudget = 32000;
            synthesized = true;
        }
        if (supportsThinking && defaultThinkingBudget is null)
        {
            defaultThinkingBudget = 8000;
            synthesized = true;
        }
        if (synthesized)
            sources.Add(ModelProvenance.SynthesizedConservative);

        ModelEntry merged = new()
        {
            Id = id,
            DisplayName = displayName,
            InputPricePer1M = inputPrice,
            OutputPricePer1M = outputPrice,
            ContextWindowTokens = contextWindow,
            MaxOutputTokens = maxOutput,
            SupportsExtendedThinking = supportsThinking,
            ThinkingMode = thinkingMode,
            MaxThinkingBudgetTokens = supportsThinking ? maxThinkingBudget : null,
            DefaultThinkingBudgetTokens = supportsThinking ? defaultThinkingBudget : null,
            SupportedEffortLevels = effortLevels,
            SupportsToolUse = supportsToolUse,
            SupportsVision = supportsVision,
            SupportsSamplingParams = supportsSampling,
            StructuredOutputs = structuredOutputs,
            Tier = tier,
            Deprecated = deprecated,
            RetiresUtc = retiresUtc,
            CacheMinTokens = cacheMinTokens,
        };

        // The primary provenance is the top-ranked contribution, whether or not it won any field.
        // The list is never empty, because BuildSnapshot only creates an id when it adds a
        // contribution.
        ModelProvenance primary = ordered[0].Provenance;
        List<ModelProvenance> provenanceChain = sources.OrderByDescending(s => (int)s).ToList();
        return new RegisteredModel(merged, primary, provenanceChain, false);

        // Each successful pick records the winning source in the provenance chain. A source that
        // never wins a field is left out of the chain, even though it contributed a row.
        T? Pick<T>(System.Func<ModelEntry, T> selector)
        {
            foreach ((ModelProvenance provenance, ModelEntry entry) in ordered)
            {
                T value = selector(entry);
                if (value is not null)
                {
                    sources.Add(provenance);
                    return value;
                }
            }
            return default;
        }
    }

    private static ThinkingMode InferAnthropicFamilyMode(string id)
    {
        if (AnthropicModelCapabilities.IsAlwaysOnFamily(id))
            return ThinkingMode.Always;

        // Outside the always-on families, only opus and sonnet ids default to Optional. Every
        // other Anthropic id defaults to Off.
        if (!id.StartsWith("claude-opus-", System.StringComparison.Ordinal) && !id.StartsWith("claude-sonnet-", System.StringComparison.Ordinal))
            return ThinkingMode.Off;

        return ThinkingMode.Optional;
    }
}
