namespace Garneno.Privacy;

/// <summary>
/// A bijective mapping between the original strings that were tokenized away and the fake
/// strings they were presented to the model as. Built per request; thread-safe so the
/// detokenizer can read it while tokenization is still writing it.
/// </summary>
/// <remarks>
/// <para>
/// The original→fake direction is what tokenization reuses; the fake→original direction is what
/// detokenization reads. Both directions are maintained here so they can never drift apart.
/// </para>
/// <para>
/// Collisions: the same original string always tokenizes to the same fake (the original→fake map
/// short-circuits any duplicate tokenize against the original); a <i>different</i> original that
/// generates an already-assigned fake is registered as a SHARED fake — typical for the bounded
/// pools. Shared fakes all map back to a single canonical original in <c>_fakeToOriginal</c> (the
/// first that claimed the fake), and the display map keeps the ORIGINAL string alongside.
/// </para>
/// </remarks>
public sealed class TokenMap
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _originalToFake = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _fakeToOriginal = new(StringComparer.Ordinal);
    private readonly Dictionary<TokenType, int> _countsByType = [];

    // Filled only when a fake carries a verbatim run or a walk goes past its first candidate,
    // so plain use pays nothing.
    private Dictionary<string, string>? _identityToOriginal;
    private Dictionary<(TokenType, string), int>? _mintedAt;

    // New identities counted per named pool; null until the first one.
    private Dictionary<(TokenType, string), int>? _poolFill;

    private readonly Dictionary<string, TokenType> _typeByOriginal = new(StringComparer.Ordinal);

    // Null until the first shared fake appears, so the common no-collision path pays nothing.
    private Dictionary<TokenType, int>? _sharedByType;
    private DetokenizerSnapshot? _detokenizerSnapshot;
    // Twin snapshot built for the JSON-encoded form of the fakes.
    private DetokenizerSnapshot? _jsonEncodedDetokenizerSnapshot;
    /// <summary>
    /// Bumped on every mutation. Both snapshots compare against it and rebuild when it moves.
    /// </summary>
    private int _version;

    /// <summary>The number of request-local substitutions represented by this map.</summary>
    public int Count
    {
        // Counts originals, shared ones included, so this can exceed the number of distinct fakes.
        get { lock (_lock) return _originalToFake.Count; }
    }

    /// <summary>Substitution counts grouped by token type.</summary>
    public IReadOnlyDictionary<TokenType, int> CountsByType
    {
        get
        {
            // Returns a copy so callers can enumerate without holding the lock.
            lock (_lock) return new Dictionary<TokenType, int>(_countsByType);
        }
    }

    /// <summary>
    /// Originals registered onto a fake another original already claimed (collisions). The
    /// display map keeps every original, but <see cref="GetOriginal"/> — what detokenization
    /// reads — returns the canonical one of a shared fake, so this is how many lookups it cannot
    /// resolve.
    /// </summary>
    public int SharedFakeCount
    {
        get { lock (_lock) return _sharedByType?.Values.Sum() ?? 0; }
    }

    /// <summary>The shared fakes (see <see cref="SharedFakeCount"/>), grouped by token type.</summary>
    public IReadOnlyDictionary<TokenType, int> SharedFakesByType
    {
        get { lock (_lock) return _sharedByType == null ? [] : new Dictionary<TokenType, int>(_sharedByType); }
    }

    /// <summary>
    /// Registers a substitution. Re-recording the same original is ignored (first fake wins) so a
    /// token reused multiple times in a conversation always gets the same fake.
    /// </summary>
    public void Record(string original, string fake, TokenType type)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        ArgumentException.ThrowIfNullOrEmpty(fake);

        lock (_lock)
        {
            // Returning before _version++ keeps cached snapshots valid, since nothing changed.
            if (_originalToFake.ContainsKey(original)) return;

            _originalToFake[original] = fake;
            _typeByOriginal[original] = type;
            // fake→original stays a function: the first original to claim a fake keeps it. A
            // later original that tokenizes to the same fake (possible for the bounded pools)
            // is registered as a SHARED fake — display map has both, detokenization maps back
            // to the canonical one — instead of silently clobbering the reverse mapping.
            if (!_fakeToOriginal.TryAdd(fake, original))
            {
                Increment(_sharedByType ??= [], type);
            }
            Increment(_countsByType, type);
            _version++;
        }
    }

    /// <summary>
    /// Tokenizes one span: reuses this request's existing fake for <paramref name="original"/>, or
    /// walks the generator's candidate pool for a fake whose identity is free and records it, all
    /// under one lock. <paramref name="sharesFake"/> is true when the returned fake is shared with
    /// another original.
    /// </summary>
    public string GetOrAdd(string original, TokenType type, IGenerator generator, int seed,
        out bool sharesFake)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        ArgumentNullException.ThrowIfNull(generator);

        // Same lock object as the lock statements elsewhere, so all reads and writes serialize
        // together.
        using var _ = _lock.EnterScope();
        sharesFake = false;

        // Reuse reports sharesFake false even if the first registration was shared. Only the
        // registering call reports it.
        if (_originalToFake.TryGetValue(original, out var existing)) return existing;

        // The generator translated this span's hard edge into a range once, so every rung of the
        // walk decomposes without another costing pass.
        var (leading, trailing, copiedFirst) = SplitIdentity(original, generator.VerbatimRange(original));
        var pool = generator.CandidatePool(original);
        var mintedKey = (type, leading);

        // An original whose leading identity was already minted further down the walk resumes at
        // that position, skipping rungs already known to be rejected. Only the first such position
        // per (type, identity) is kept.
        int start = _mintedAt?.GetValueOrDefault(mintedKey) ?? 0;
        string? firstCandidate = null;

        for (int position = start; position < pool.Size; position++)
        {
            var candidate = position == 0
                ? generator.GenerateCandidate(original, seed, position)
                : generator is IPoolWalk walk
                    ? walk.CandidateAfter(firstCandidate ??= generator.GenerateCandidate(original, seed, 0), position)
                    : generator.GenerateCandidate(original, seed, position);
            if (position == 0) firstCandidate = candidate;

            var candidateIdentity = FakeIdentity(candidate, trailing, copiedFirst);

            Claim claim = Weigh(original, leading, candidate, candidateIdentity);
            if (claim is Claim.NewIdentity or Claim.OwnIdentity)
            {
                Add(original, candidate, type, leading, candidateIdentity);
                // Position 0 is the default start, so recording it would skip nothing.
                if (claim == Claim.NewIdentity && position > 0)
                {
                    (_mintedAt ??= []).TryAdd(mintedKey, position);
                }
                // Only new identities consume pool capacity. Re-using this original's own identity
                // does not.
                if (claim == Claim.NewIdentity && pool.Name != null)
                {
                    var fillKey = (type, pool.Name);
                    Increment(_poolFill ??= [], fillKey);
                }
                return candidate;
            }

            if (claim == Claim.OwnIdentityHeld)
            {
                sharesFake = true;
                return Share(original, candidate, type);
            }

            // A filled pool ends the walk; the fake is shared.
            if (pool.Name != null && _poolFill?.GetValueOrDefault((type, pool.Name)) >= pool.Size)
            {
                break;
            }
        }

        sharesFake = true;
        // Reached when every rung was rejected, the pool filled, or the resume position was
        // already past the pool size. The first candidate is shared, generated here if the loop
        // never ran.
        return Share(original, firstCandidate ?? generator.GenerateCandidate(original, seed, 0), type);
    }

    /// <summary>
    /// Adopts <paramref name="fake"/> as this original's fake when it is not another original's
    /// claim and the identity it brings is free or already this original's. Shares it when both
    /// the fake and its identity are already held. True without change when the original already
    /// has a fake; false when the fake conflicts.
    /// </summary>
    internal bool TryCarry(string original, string fake, TokenType type, IGenerator generator)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        ArgumentException.ThrowIfNullOrEmpty(fake);
        ArgumentNullException.ThrowIfNull(generator);

        using var _ = _lock.EnterScope();

        if (_originalToFake.ContainsKey(original))
        {
            return true;
        }

        var (leading, trailing, copiedFirst) = SplitIdentity(original, generator.VerbatimRange(original));
        var fakeIdentity = FakeIdentity(fake, trailing, copiedFirst);

        var claim = Weigh(original, leading, fake, fakeIdentity);
        if (claim == Claim.Taken)
        {
            return false;
        }
        if (claim == Claim.OwnIdentityHeld)
        {
            Share(original, fake, type);
            return true;
        }

        Add(original, fake, type, leading, fakeIdentity);
        if (claim == Claim.NewIdentity)
        {
            // A carried fake with a new identity consumes pool capacity the same as a minted one.
            var pool = generator.CandidatePool(original);
            if (pool.Name != null)
            {
                Increment(_poolFill ??= [], (type, pool.Name));
            }
        }

        return true;
    }

    /// <summary>The registered token type of <paramref name="original"/>, or <see langword="null"/>.</summary>
    internal TokenType? TypeOf(string original)
    {
        using var _ = _lock.EnterScope();
        return _typeByOriginal.TryGetValue(original, out var type) ? type : null;
    }

    /// <summary>
    /// Looks up the fake (display) string for an original (or returns <see langword="null"/> if
    /// nothing was tokenized away for it this request).
    /// </summary>
    public string? GetFake(string original)
    {
        lock (_lock) return _originalToFake.GetValueOrDefault(original);
    }

    /// <summary>
    /// Canonical original for a fake — the one to restore it to. Shared fakes resolve to the
    /// first original that claimed them, so a response carrying the fake becomes one real string
    /// rather than two differing ones.
    /// </summary>
    public string? GetOriginal(string fake)
    {
        lock (_lock) return _fakeToOriginal.GetValueOrDefault(fake);
    }

    /// <summary>
    /// Every fake→original pair, as a snapshot. Shared fakes resolve to their canonical original,
    /// the way detokenization does.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> AllFakeToOriginal()
    {
        lock (_lock)
        {
            return [.. _fakeToOriginal]; // snapshot: enumerate outside the lock
        }
    }

    internal DetokenizerSnapshot GetDetokenizerSnapshot()
    {
        lock (_lock)
        {
            // Rebuild on ANY mutation, not once per new fake name: the snapshot must never
            // outlive the map text it was built from.
            if (_detokenizerSnapshot is null || _detokenizerSnapshot.Version != _version)
            {
                _detokenizerSnapshot = DetokenizerSnapshot.Build(_fakeToOriginal, _version);
            }

            return _detokenizerSnapshot;
        }
    }

    internal DetokenizerSnapshot GetJsonEncodedDetokenizerSnapshot()
    {
        lock (_lock)
        {
            // Cached separately from the plain snapshot under the same version rule, so each form
            // is rebuilt only when requested.
            if (_jsonEncodedDetokenizerSnapshot is null || _jsonEncodedDetokenizerSnapshot.Version != _version)
            {
                _jsonEncodedDetokenizerSnapshot = DetokenizerSnapshot.BuildJsonEncoded(_fakeToOriginal, _version);
            }

            return _jsonEncodedDetokenizerSnapshot;
        }
    }

    private enum Claim
    {
        /// <summary>The candidate reproduces the original, or it or its identity belongs to another original.</summary>
        Taken,
        /// <summary>Neither the candidate nor its identity is held; claimed as a new entry.</summary>
        NewIdentity,
        /// <summary>The identity is already this original's and the candidate is free; recorded.</summary>
        OwnIdentity,
        /// <summary>The identity is this original's and the candidate is already held; shared.</summary>
        OwnIdentityHeld,
    }

    /// <summary>
    /// Splits a span into its identity and the run copied verbatim onto the fake, when that run
    /// leads or trails the span; otherwise the whole span is the identity and nothing is copied.
    /// </summary>
    private static (string Identity, string Copied, bool CopiedFirst) SplitIdentity(string value, Range verbatim)
    {
        // Example: "abc123" with verbatim 3..6 gives identity "abc", copied "123", CopiedFirst
        // false. "12abcd" with 0..2 gives "abcd", "12", true.
        var (start, length) = verbatim.GetOffsetAndLength(value.Length);
        // A run covering the whole span leaves nothing to stand as identity, so it counts as no
        // run.
        if (length == 0 || length == value.Length) return (value, string.Empty, false);
        if (start == 0) return (value[length..], value[..length], true);
        // A run strictly inside the span is neither leading nor trailing, so nothing is split off.
        if (start + length != value.Length) return (value, string.Empty, false);
        return (value[..start], value[start..], false);
    }

    private static string FakeIdentity(string candidate, string copied, bool copiedFirst)
    {
        // A candidate no longer than the run keeps its full text, so the identity is never empty.
        if (copied.Length == 0 || candidate.Length <= copied.Length) return candidate;
        if (copiedFirst)
        {
            return candidate.StartsWith(copied, StringComparison.Ordinal)
                ? candidate[copied.Length..]
                : candidate;
        }
        // Example: candidate "xyz123" with copied "123" gives "xyz". A candidate not ending in the
        // run keeps its full text.
        return candidate.EndsWith(copied, StringComparison.Ordinal)
            ? candidate[..^copied.Length]
            : candidate;
    }

    private static void Increment<TKey>(Dictionary<TKey, int> counts, TKey key)
    {
        // A missing key leaves count at 0, so the first increment stores 1.
        counts.TryGetValue(key, out var count);
        counts[key] = count + 1;
    }

    private Claim Weigh(string original, string identity, string candidate, string fakeIdentity)
    {
        // The whole span must not be the original or the identity this message already has.
        if (string.Equals(candidate, original, StringComparison.Ordinal)
            || string.Equals(fakeIdentity, identity, StringComparison.Ordinal))
        {
            return Claim.Taken;
        }

        var atCandidate = _fakeToOriginal.GetValueOrDefault(candidate);
        // An explicit identity entry wins. Otherwise a whole-span fake identity is held by whoever
        // holds the candidate, and a stripped one by whoever holds it as a full fake.
        var holder = _identityToOriginal?.GetValueOrDefault(fakeIdentity)
            ?? (fakeIdentity.Length == candidate.Length ? atCandidate : _fakeToOriginal.GetValueOrDefault(fakeIdentity));
        // Where another original holds the identity, the candidate is not safe.
        if (holder != null && !string.Equals(holder, identity, StringComparison.Ordinal)) return Claim.Taken;

        // Identity free but candidate held means the candidate belongs to someone whose stripped
        // identity differs, so it is rejected rather than shared.
        return (holder, atCandidate) switch
        {
            (null, null) => Claim.NewIdentity,
            (null, _) => Claim.Taken,
            (_, null) => Claim.OwnIdentity,
            _ => Claim.OwnIdentityHeld,
        };
    }

    /// <summary>
    /// Records a mapping onto a fake that another original may already hold, counting it as shared.
    /// </summary>
    private string Share(string original, string fake, TokenType type)
    {
        _originalToFake[original] = fake;
        _typeByOriginal[original] = type;
        // TryAdd leaves an existing claimant as the canonical original for detokenization.
        _fakeToOriginal.TryAdd(fake, original);
        Increment(_countsByType, type);
        Increment(_sharedByType ??= [], type);
        _version++;
        return fake;
    }

    /// <remarks>Caller must hold <c>_lock</c>.</remarks>
    private void Add(string original, string fake, TokenType type, string identity, string fakeIdentity)
    {
        _originalToFake[original] = fake;
        _typeByOriginal[original] = type;
        if (!_fakeToOriginal.TryAdd(fake, original))
        {
            // Collision: this original tokenized to a fake another one already owns. Keep
            // the original→fake direction, count it as shared, and leave fake→original
            // pointing at the prior claimant.
            Increment(_sharedByType ??= [], type);
        }

        // An identity entry is only needed when a run was stripped from either side. Unstripped
        // identities are found through the fake→original map in Weigh.
        if (fakeIdentity.Length != fake.Length || identity.Length != original.Length)
        {
            (_identityToOriginal ??= new Dictionary<string, string>(StringComparer.Ordinal))
            .TryAdd(fakeIdentity, identity);
        }

        Increment(_countsByType, type);
        _version++;
    }

    public TokenMap() { }

}
