using System.Globalization;
using System.Text;
using Garneno.Privacy.Llm;

namespace Garneno.Privacy;

/// <summary>
/// <para>
/// Values the user has handed the assistant inline, remembered in tokenized form, so that a later
/// request that names the same value gets the same stand-in for it.
/// </para>
/// <para>
/// Kept as the values in their own right, <b>never</b> as the tokens that stand in for them. Every
/// tokenized value has exactly one place, and that is the map. The same value keeps the same
/// stand-in because <see cref="IGenerator"/> derives a fake from the original value alone rather
/// than from a position.
/// </para>
/// <para>
/// What is stored is the value, not the prose it was written in, so recognition can find the value
/// inside a longer text as readily as by itself.
/// </para>
/// </summary>
/// <remarks>
/// Two rules keep remembering and forgetting as separable decisions. <see cref="IsAdmissible"/> is a
/// property of the value, so a value that is not admissible is refused on every kind. And the claim
/// goes in only on the request that admits it: a later request that does not name the value does not
/// unname it. Reads are taken under the same lock as writes, and only of claims already in place, in
/// the order they were taken: a concurrent read misses a claim rather than being changed by it.
/// Clearing under the lock bumps a counter that is stamped on every claim as it is taken, so claims
/// taken against a superseded configuration are dropped instead of resurrected.
/// </remarks>
public sealed class ContextClaimedValues
{
    /// <summary>
    /// Values shorter than this are never remembered. The recognisers still see and tokenize such a
    /// value in the request that names it.
    /// </summary>
    internal const int MinLength = 3;

    /// <summary>
    /// Values made of digits only are never remembered when shorter than this, because a short digit
    /// run is rarely a value at all and would otherwise be restored inside unrelated numbers.
    /// </summary>
    internal const int MinAllDigitLength = 6;

    // Words that read as placeholders rather than values; only a personal name may spell one.
    private static readonly HashSet<string> Literals = new(StringComparer.OrdinalIgnoreCase)
    {
        "true", "false", "null", "nil", "none", "undefined", "n/a", "redacted",
    };

    // Every kind but personal names: what a value's independently tokenized pieces are read with.
    private static readonly TokenizationPolicy EveryKindButNames = ReadingPolicy(type => type != TokenType.PersonalName);

    // Built up front, so reading it concurrently never mutates the dictionary.
    private static readonly Dictionary<TokenType, TokenizationPolicy> KindAlone = Enum.GetValues<TokenType>()
        .Where(type => type != TokenType.Custom)
        .ToDictionary(type => type, type => ReadingPolicy(other => other == type));

    // What automatic recognition tokenizes by default. Held as a set so membership cannot drift
    // from the table it was derived from.
    private static readonly HashSet<TokenType> TokenizedByDefault =
        TokenizationPolicy.CreateDefault().TypeActions
            .Where(pair => pair.Value == TypeAction.Tokenize)
            .Select(pair => pair.Key)
            .ToHashSet();

    private readonly ITokenizationService _tokenization;
    private readonly ITokenizationPolicyProvider _policyProvider;
    private readonly Lock _lock = new();
    private readonly Lock _restoreGate = new();
    private readonly Dictionary<string, int> _indexByOriginal = new(StringComparer.Ordinal);
    private readonly List<ContextClaim> _claims = [];
    private int _generation;
    private RestoreReading? _restore;

    /// <summary>
    /// A read of the restored text, kept exactly as far as the text has been read, so restoring a
    /// fragment over and over costs in proportion to the fragment rather than to everything restored
    /// so far.
    /// </summary>
    private sealed class RestoreReading(TokenizationPolicy policy)
    {
        /// <summary>The policy the reading tokenizes under.</summary>
        public TokenizationPolicy Policy { get; } = policy;

        /// <summary>Which stand-in came from which original, of everything read so far.</summary>
        /// <remarks>
        /// Kept on the connection rather than made again per message, so a reply that answers in
        /// pieces keeps the stand-ins it was given already.
        /// </remarks>
        public TokenMap Map { get; } = new();

        /// <summary>Which values have already been part of the reading.</summary>
        public HashSet<string> Read { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Values read but not yet met in a text standing alone, with their stand-in and kind – the
        /// one index those texts are scanned against.
        /// </summary>
        public Dictionary<string, (string Fake, TokenType Type)> Unseen { get; } = new(StringComparer.Ordinal);

        /// <summary>The texts standing alone that the unseen values are looked for in.</summary>
        public List<string> LilaTexts { get; } = [];
    }

    /// <param name="tokenization">Tokenizes values being remembered into the request that names them, and the values already remembered into each later one.</param>
    /// <param name="policyProvider">Supplies the policy the restored text is read under.</param>
    public ContextClaimedValues(ITokenizationService tokenization, ITokenizationPolicyProvider policyProvider)
    {
        ArgumentNullException.ThrowIfNull(tokenization);
        ArgumentNullException.ThrowIfNull(policyProvider);
        _tokenization = tokenization;
        _policyProvider = policyProvider;
    }

    /// <summary>How many values are remembered.</summary>
    public int Count
    {
        get { lock (_lock) { return _claims.Count; } }
    }

    /// <summary>The current generation. Claims taken from an older source are refused once this moves on.</summary>
    /// <remarks>
    /// <see cref="ContextClaimEchoes"/> threads this through <see cref="Add"/>.
    /// </remarks>
    internal int Generation
    {
        get { lock (_lock) { return _generation; } }
    }

    /// <summary>Forget everything.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _claims.Clear();
            _indexByOriginal.Clear();
            _restore = null;
            _generation++;
        }
    }

    /// <summary>
    /// Read <paramref name="context"/>, and remember what it names wherever it also appears in
    /// <paramref name="lilaTexts"/>.
    /// </summary>
    /// <returns>How many values were remembered.</returns>
    public int Seed(IEnumerable<string> context, IEnumerable<string> lilaTexts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(lilaTexts);
        return SeedCore(context, lilaTexts, Generation, cancellationToken);
    }

    /// <summary>
    /// Awaitable form of <see cref="Seed"/>. Offloads when there is anything to do, so the scan does
    /// not run inline on the caller's own thread.
    /// </summary>
    public Task<int> SeedAsync(IReadOnlyList<string> context, IReadOnlyList<string> lilaTexts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(lilaTexts);
        if (context.Count == 0 && lilaTexts.Count == 0)
        {
            return Task.FromResult(0);
        }
        var generation = Generation;
        return Task.Run(() => SeedCore(context, lilaTexts, generation, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Whether a value is fit to be remembered at all. A remembered value is substituted back in
    /// everywhere it appears, so a value is refused when, without its surrounding quotes, it is
    /// shorter than <see cref="MinLength"/>, holds no letter or digit, is all digits and shorter than
    /// <see cref="MinAllDigitLength"/>, or – for anything but a personal name – is one of the
    /// placeholder literals.
    /// </summary>
    internal static bool IsAdmissible(string original, TokenType type)
    {
        ArgumentNullException.ThrowIfNull(original);
        var inner = IsQuoted(original) ? original.AsSpan(1, original.Length - 2) : original.AsSpan();
        if (inner.Length < MinLength)
        {
            return false;
        }
        var anyLetterOrDigit = false;
        var allDigits = true;
        foreach (var ch in inner)
        {
            anyLetterOrDigit |= char.IsLetterOrDigit(ch);
            allDigits &= char.IsAsciiDigit(ch);
        }
        if (!anyLetterOrDigit)
        {
            return false;
        }
        // A run that is all digits and short of the minimum is refused here, permanently: this
        // layer cannot know that a short number on its own is a value.
        if (allDigits && inner.Length < MinAllDigitLength)
        {
            return false;
        }
        return type == TokenType.PersonalName || !Literals.GetAlternateLookup<ReadOnlySpan<char>>().Contains(inner);
    }

    /// <summary>
    /// The policy that determines what a remembered value reads back as. Folded over this account's
    /// own type actions rather than replacing them: whatever is tokenized by default is tokenized,
    /// everything else keeps the account's action, and <see cref="TokenType.Custom"/> is left out.
    /// </summary>
    internal static TokenizationPolicy RestoreReadingPolicy(TokenizationPolicy current)
    {
        ArgumentNullException.ThrowIfNull(current);
        var actions = new Dictionary<TokenType, TypeAction>();
        foreach (var type in Enum.GetValues<TokenType>())
        {
            var action = TokenizedByDefault.Contains(type) ? TypeAction.Tokenize : current.ActionFor(type);
            if (type != TokenType.Custom && action != TypeAction.Off)
            {
                actions[type] = action;
            }
        }
        // The account's session seed, and without custom patterns, so what a remembered value reads
        // back as cannot drift between responses.
        return new TokenizationPolicy(actions, current.SessionSeed, null, false);
    }

    /// <summary>
    /// Value groups recognition found in a message, gathered outside any memo so a caller can defer
    /// remembering them to the last moment.
    /// </summary>
    internal ContextClaimEchoes Echoes(TokenMap map, int generation) => new(this, map, generation);

    /// <summary>
    /// Remember one value against an already-computed fake. <c>false</c> means the value was refused
    /// by <see cref="Weigh"/>, or already remembered – in which case nothing changes, because
    /// replacing the fake would swap the token an earlier request answered with and invalidate its
    /// memoized answer.
    /// </summary>
    internal bool LearnEcho(string original, string fake, TokenType type, int generation)
    {
        lock (_lock)
        {
            if (generation != _generation || _indexByOriginal.ContainsKey(original))
            {
                return false;
            }
        }
        return Weigh(original, fake, type) is { } claim && Add([claim], generation) == 1;
    }

    /// <summary>
    /// Remember values whose fakes have already been judged. Existing claims are left as they are –
    /// a value is remembered under the fake it was first judged under, so a later judgement cannot
    /// swap a token an earlier request has answered with and invalidate its memoized answer.
    /// </summary>
    /// <returns>How many values were remembered.</returns>
    /// <remarks>
    /// <paramref name="generation"/> is the connection's counter, read before the claims were
    /// judged. Clearing under the lock moves it on, and claims stamped older are then refused.
    /// </remarks>
    internal int Add(IReadOnlyCollection<ContextClaim> claims, int generation)
    {
        if (claims.Count == 0)
        {
            return 0;
        }
        var added = 0;
        lock (_lock)
        {
            if (generation != _generation)
            {
                return 0;
            }
            foreach (var claim in claims)
            {
                if (IsAdmissible(claim.Original, claim.Type) && _indexByOriginal.TryAdd(claim.Original, _claims.Count))
                {
                    _claims.Add(claim);
                    added++;
                }
            }
        }
        return added;
    }

    /// <summary>
    /// Carry into <paramref name="map"/> (built under <paramref name="policy"/>) whatever is
    /// remembered, before any text is tokenized against the same map. A value is only mapped when
    /// the policy calls for tokenizing its type and the map does not hold it yet.
    /// </summary>
    /// <returns>How many remembered values were actually tokenized this time.</returns>
    internal int SeedInto(TokenMap map, TokenizationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(policy);
        ContextClaim[] snapshot;
        lock (_lock)
        {
            if (_claims.Count == 0)
            {
                return 0;
            }
            snapshot = _claims.ToArray();
        }
        var tokenized = 0;
        foreach (var claim in snapshot)
        {
            if (policy.ActionFor(claim.Type) != TypeAction.Tokenize || map.GetFake(claim.Original) is not null)
            {
                continue;
            }
            var fake = Carry(claim, map, policy);
            if (!string.Equals(fake, claim.Fake, StringComparison.Ordinal))
            {
                Replace(claim, claim with { Fake = fake });
            }
            tokenized++;
        }
        return tokenized;
    }

    /// <summary>
    /// The claims, as the scanner the response restorer works from per message – read under the
    /// policy and token map that message tokenized under.
    /// </summary>
    internal KnownValueScanner BuildScanner(TokenizationPolicy policy, TokenMap map) =>
        Scan(new RequestScan(Generation), policy, map);

    /// <summary>
    /// <paramref name="scan"/> carries what the request has already derived, under the policy and
    /// map doing the deriving. Claims taken after it was last extended are added to it rather than
    /// being missed.
    /// </summary>
    internal KnownValueScanner Scan(RequestScan scan, TokenizationPolicy policy, TokenMap map)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(map);
        var fresh = new List<ContextClaim>();
        lock (_lock)
        {
            // Claims taken after a mid-request clear belong to the new generation, never to a
            // scanner already derived for this message.
            if (scan.Generation == _generation && scan.Read < _claims.Count)
            {
                fresh.AddRange(_claims.Skip(scan.Read));
                scan.Read = _claims.Count;
            }
        }
        foreach (var claim in fresh)
        {
            // A redacted claim carries no fake, so it can never be read back as a revealed value.
            var replacement = policy.ActionFor(claim.Type) switch
            {
                TypeAction.Tokenize => map.GetFake(claim.Original) ?? Carry(claim, map, policy),
                TypeAction.Redact => RedactionMarker(claim.Type),
                _ => null,
            };
            if (replacement is null)
            {
                continue;
            }
            (scan.Scanner ??= new()).Add(Unquoted(claim.Original), replacement);
            // A value whose parts are tokenized on their own also appears with each part replaced,
            // so that form needs its own entry once the parts have replacements.
            if (claim.Pieces.Count > 0)
            {
                (scan.Residuals ??= []).Add((claim, replacement));
                scan.ResidualsMapCount = -1;
            }
        }
        // A residual is composed from tokens issued since its claim was taken, so it is retried
        // whenever the map has grown.
        if (scan.Residuals is { Count: > 0 } residuals && map.Count != scan.ResidualsMapCount)
        {
            var scanner = scan.Scanner!;
            residuals.RemoveAll(residual => TryAddResidual(scanner, residual.Claim, residual.Replacement, policy, map));
            scan.ResidualsMapCount = map.Count;
        }
        return scan.Scanner!;
    }

    /// <summary>
    /// Admit or refuse a candidate claim: <see cref="IsAdmissible"/>, then – for anything but a
    /// personal name – the value tokenized against its own kind alone, refused if that alone already
    /// recognises it.
    /// </summary>
    internal ContextClaim? Weigh(string original, string fake, TokenType type)
    {
        if (type == TokenType.Custom || !IsAdmissible(original, type))
        {
            return null;
        }
        if (type != TokenType.PersonalName)
        {
            var probe = new TokenMap();
            _tokenization.Tokenize(original, KindAlone[type], probe);
            if (probe.GetFake(original) is not null)
            {
                return null;
            }
        }
        return new ContextClaim(original, fake, type) { Pieces = PiecesOnTheirOwn(original) };
    }

    private static TokenizationPolicy ReadingPolicy(Func<TokenType, bool> include)
    {
        var actions = new Dictionary<TokenType, TypeAction>();
        foreach (var type in Enum.GetValues<TokenType>())
        {
            if (type != TokenType.Custom && include(type))
            {
                actions[type] = TypeAction.Tokenize;
            }
        }
        return new TokenizationPolicy(actions, 0, null, false);
    }

    /// <returns><c>true</c> once the residual could be composed, whether or not it differed from the original.</returns>
    private static bool TryAddResidual(KnownValueScanner scanner, ContextClaim claim, string replacement, TokenizationPolicy policy, TokenMap map)
    {
        var residual = Residual(claim, policy, map);
        if (residual is null)
        {
            return false;
        }
        if (!string.Equals(residual, claim.Original, StringComparison.Ordinal))
        {
            scanner.AddResidual(residual, replacement, claim.Original);
        }
        return true;
    }

    private static bool IsQuoted(string original) =>
        original.Length >= 2 && original[0] == '"' && original[^1] == '"';

    private static string Unquoted(string original) =>
        IsQuoted(original) ? original[1..^1] : original;

    private static string RedactionMarker(TokenType type) =>
        string.Create(CultureInfo.InvariantCulture, $"[REDACTED-{type}]");

    /// <summary>
    /// The original with each of its pieces replaced as the policy reads it, or <c>null</c> while a
    /// tokenized piece has no fake in the map yet.
    /// </summary>
    private static string? Residual(ContextClaim claim, TokenizationPolicy policy, TokenMap map)
    {
        var builder = new StringBuilder(claim.Original.Length * 2);
        var position = 0;
        foreach (var piece in claim.Pieces)
        {
            if (piece.Start < position)
            {
                continue;
            }
            var text = claim.Original.Substring(piece.Start, piece.Length);
            var replacement = policy.ActionFor(piece.Type) switch
            {
                TypeAction.Tokenize => map.GetFake(text),
                TypeAction.Redact => RedactionMarker(piece.Type),
                _ => text,
            };
            if (replacement is null)
            {
                return null;
            }
            builder.Append(claim.Original, position, piece.Start - position).Append(replacement);
            position = piece.Start + piece.Length;
        }
        return builder.Append(claim.Original, position, claim.Original.Length - position).ToString();
    }

    private static bool IsLettersOnly(string value)
    {
        foreach (var ch in value)
        {
            if (!char.IsLetter(ch))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The runs inside <paramref name="value"/> that recognition tokenizes on their own.</summary>
    private List<ContextClaimPiece> PiecesOnTheirOwn(string value)
    {
        if (IsLettersOnly(value))
        {
            return [];
        }
        var pieces = new List<ContextClaimPiece>();
        foreach (var span in _tokenization.Tokenize(value, EveryKindButNames, new TokenMap()).Spans)
        {
            if (!span.Verbatim && span.Length < value.Length)
            {
                pieces.Add(new ContextClaimPiece(span.Start, span.Length, span.Type));
            }
        }
        return pieces;
    }

    /// <summary>Read the texts in <paramref name="context"/> and remember what they name, tried
    /// from <paramref name="generation"/> or not at all: a claim against a generation already
    /// superseded is a decision about a configuration that has been changed since.</summary>
    private int SeedCore(IEnumerable<string> context, IEnumerable<string> lilaTexts, int generation, CancellationToken cancellationToken)
    {
        RestoreReading read;
        lock (_lock)
        {
            if (generation != _generation)
            {
                return 0;
            }
            // Inside the lock, so creating the reading and the clearing that resets it stay ordered.
            read = _restore ??= new RestoreReading(RestoreReadingPolicy(_policyProvider.GetPolicy()));
        }
        // Held across the reading but not across taking it: two readings run one after the other,
        // and each only sees what the other had left.
        using (_restoreGate.EnterScope())
        {
            if (read.Map.Count == 0)
            {
                SeedInto(read.Map, read.Policy);
                foreach (var (_, original) in read.Map.AllFakeToOriginal())
                {
                    // What was carried in from memory is remembered already, so it is never learned
                    // again from this reading.
                    read.Read.Add(original);
                }
            }
            foreach (var message in context)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(message))
                {
                    continue;
                }
                // The same entry the response restorer tokenizes with, under the same policy and map.
                TypedValueTokenizer.Tokenize(_tokenization, message, read.Policy, read.Map, null, cancellationToken);
            }
            foreach (var (fake, original) in read.Map.AllFakeToOriginal())
            {
                if (!read.Read.Add(original) || read.Map.TypeOf(original) is not { } type)
                {
                    // Already part of the reading, or of no known kind: nothing new to learn.
                    continue;
                }
                read.Unseen[original] = (fake, type);
            }
            read.LilaTexts.AddRange(lilaTexts.Where(text => !string.IsNullOrEmpty(text)));
            if (read.Unseen.Count == 0 || read.LilaTexts.Count == 0)
            {
                return 0;
            }
            // One index over everything still awaiting its chance, answered across the texts that
            // stand alone. Unseen persists across calls, so a value is learned once some text
            // speaks for it, and is dropped from the index once it has been weighed.
            var index = new KnownValueScanner();
            // Quoted values are looked for without their quotes.
            var unquoted = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var original in read.Unseen.Keys)
            {
                var value = Unquoted(original);
                if (value.Length > 0 && unquoted.TryAdd(value, original))
                {
                    index.Add(value, value);
                }
            }
            var appearing = new HashSet<string>(StringComparer.Ordinal);
            foreach (var text in read.LilaTexts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                index.Find(text, appearing);
            }
            var claims = new List<ContextClaim>();
            foreach (var appeared in appearing)
            {
                var original = unquoted[appeared];
                var (fake, type) = read.Unseen[original];
                read.Unseen.Remove(original);
                if (Weigh(original, fake, type) is { } claim)
                {
                    claims.Add(claim);
                }
            }
            return Add(claims, generation);
        }
    }

    /// <summary>
    /// A claim committed to <paramref name="map"/> with this account's own generator for its kind
    /// where there is one: an existing fake is carried over when it can be, and otherwise a fake is
    /// generated. Without a generator the claim's own fake is recorded as it stands.
    /// </summary>
    /// <returns>What the response is rendered with: the generated fake where one had to be
    /// generated, otherwise what the map holds for the value (per <see cref="TokenMap.TryCarry"/>),
    /// falling back to this claim's own fake.</returns>
    private string Carry(ContextClaim claim, TokenMap map, TokenizationPolicy policy)
    {
        if (_tokenization is not TokenizationService service || service.GeneratorFor(claim.Type) is not { } generator)
        {
            map.Record(claim.Original, claim.Fake, claim.Type);
        }
        else if (!map.TryCarry(claim.Original, claim.Fake, claim.Type, generator))
        {
            return map.GetOrAdd(claim.Original, claim.Type, generator, policy.SessionSeed, out _);
        }
        return map.GetFake(claim.Original) ?? claim.Fake;
    }

    private void Replace(ContextClaim old, ContextClaim updated)
    {
        lock (_lock)
        {
            if (_indexByOriginal.TryGetValue(old.Original, out var i) && ReferenceEquals(_claims[i], old))
            {
                // Indexed by original, so the fake changing has no effect on the index.
                _claims[i] = updated;
            }
        }
    }

    /// <summary>What one request has derived from the claims so far.</summary>
    internal sealed class RequestScan(int generation)
    {
        public int Generation { get; } = generation;
        public Lock Gate { get; } = new();
        public KnownValueScanner? Scanner { get; set; }
        public int Read { get; set; }
        /// <summary>Claims whose pieces are tokenized on their own, waiting for every piece to have a replacement.</summary>
        public List<(ContextClaim Claim, string Replacement)>? Residuals { get; set; }
        /// <summary>The map size the residuals were last composed against.</summary>
        public int ResidualsMapCount { get; set; } = -1;
    }
}
