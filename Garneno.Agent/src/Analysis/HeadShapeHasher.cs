using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Computes the head-shape key: a stable content
/// hash over the masked head lines of a log source. Two sources that differ
/// only in volatile tokens (IPs, counters, hex ids, month names) collapse to the same
/// key, so <see cref="LogTypeDetectionDeduper"/> calls the detector once per
/// distinct shape instead of once per file.
///
/// Token classification is deliberately ordered, most specific -> least:
/// IPv6 -> IPv4 -> hex -> month -> generic number; whitespace runs are then
/// collapsed to a single space.
/// <list type="bullet">
///   <item><description>the IPv6 run is lookbehind-guarded against adjacent
///   alphanumeric characters and colons, needs at least two <c>group:</c>
///   pairs and must contain a hex letter or <c>::</c>.</description></item>
///   <item><description>hex runs must be at least six hex characters long
///   and contain a decimal digit.</description></item>
///   <item><description>months are the English three-letter abbreviations,
///   matched case-insensitively.</description></item>
/// </list>
/// </summary>
public static partial class HeadShapeHasher
{
	/// <summary>
	/// Version of this transform (masking rules + key format). It is part of
	/// the hashed content, so ANY mask change that could reorder key groups
	/// bumps this integer by one.
	/// <para><b>Known bounded mask limitation:</b> the
	/// <c>mon</c> alternation is English month abbreviations only
	/// (jan/feb/mar/apr/may/jun/jul/aug/sep/oct/nov/dec). Non-English
	/// abbreviations are NOT masked.</para>
	/// </summary>
	public const int MaskVersion = 2;

	/// <summary>
	/// Computes the cache key for one source's head lines under the
	/// contract:
	/// <code>key = SHA256("v" MaskVersion "\n" baseFormat "\n" for-each head line: Mask(line)"\n")</code>
	/// — lower-case hex (64 chars), always full-length SHA-256.
	/// <para>WHITEBOX INTERFACE: the newline framing is part of the key
	/// contract.</para>
	/// </summary>
	/// <param name="baseFormat">
	/// The subsystem detector's base format (e.g. <c>pan</c>, <c>cef</c>,
	/// <c>generic</c>).
	/// Masking NEVER changes class: IPs stay IPs, CEF stays CEF.
	/// </param>
	/// <param name="headLines">
	/// The ordered head lines with trailing newline/CR stripped.
	/// </param>
	/// <returns>The shape key.</returns>
	/// <exception cref="RegexMatchTimeoutException">Masking exceeded the
	/// 200 ms match timeout; callers treat this as "no key".</exception>
	public static string ComputeKey(string baseFormat, IReadOnlyList<string> headLines)
		=> ComputeKey(baseFormat, headLines, VolatileToken());

	/// <summary>
	/// Test overload that swaps in a regex built with a caller-chosen match timeout, so the timeout
	/// path can be forced without a 200 ms wait.
	/// </summary>
	internal static string ComputeKey(string baseFormat, IReadOnlyList<string> headLines, TimeSpan matchTimeout)
		=> ComputeKey(baseFormat, headLines, VolatileTokenWithBudget(matchTimeout));

	internal static string MaskLine(string line)
		=> MaskLine(line, VolatileToken());

	internal static string MaskLine(string line, TimeSpan matchTimeout)
		=> MaskLine(line, VolatileTokenWithBudget(matchTimeout));

	/// <summary>
	/// Order of the content is fixed: version line, base format, then each masked line with its own
	/// newline. Changing the framing or MaskVersion moves every key, so stored keys stop matching.
	/// </summary>
	private static string ComputeKey(string baseFormat, IReadOnlyList<string> headLines, Regex volatileToken)
	{
		ArgumentNullException.ThrowIfNull(baseFormat);
		ArgumentNullException.ThrowIfNull(headLines);

		var content = new StringBuilder();
		// With MaskVersion 2 the content starts "v2\n", so any version bump alone is enough to
		// separate old keys from new ones.
		content.Append('v').Append(MaskVersion).Append('\n');
		content.Append(baseFormat).Append('\n');
		foreach (var line in headLines)
		{
			// Every line ends with '\n', including the last, so ["a","b"] and ["a\nb"] give the
			// same content; callers pass lines with newlines already stripped.
			content.Append(MaskLine(line, volatileToken)).Append('\n');
		}

		// 32 hash bytes become 64 lower-case hex characters; the key is compared with ordinal
		// string equality, so casing must stay fixed.
		return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content.ToString())));
	}

	private static string MaskLine(string line, Regex volatileToken)
	{
		ArgumentNullException.ThrowIfNull(line);

		// One pass over the line: each match is swapped for the marker of the first named group
		// that matched, so the order of the alternation decides the class.
		var masked = volatileToken.Replace(line, MarkerFor);
		// Whitespace is collapsed after masking, so a tab and two spaces around a marker give the
		// same key.
		return WhitespaceRun().Replace(masked, " ");
	}

	/// <summary>
	/// Tested in the same order as the alternation; "&lt;n&gt;" is the fallback when only the num
	/// group matched.
	/// </summary>
	private static string MarkerFor(Match m) =>
		m.Groups["ip6"].Success ? "<ip6>" : (m.Groups["ip4"].Success ? "<ip4>" : (m.Groups["hex"].Success ? "<hex>" : (m.Groups["mon"].Success ? "<mon>" : "<n>")));

	/// <summary>
	/// Rebuilds the pattern with the same options and a different timeout; the generated regex
	/// keeps its 200 ms budget.
	/// </summary>
	private static Regex VolatileTokenWithBudget(TimeSpan matchTimeout)
	{
		var template = VolatileToken();
		return new Regex(template.ToString(), template.Options, matchTimeout);
	}

	/// <summary>
	/// num comes last and has no word boundary, so digits left inside other tokens still mask, e.g.
	/// "id42x" becomes "id&lt;n&gt;x". A hex run needs a digit, so a word such as "facade" is left
	/// as it is.
	/// </summary>
	[GeneratedRegex(@"(?<ip6>(?<![0-9A-Za-z:])(?=[0-9a-fA-F:]*(?:[a-fA-F]|::))(?:[0-9a-fA-F]{1,4}:){2,}[0-9a-fA-F:]{0,32})|(?<ip4>\b\d{1,3}(?:\.\d{1,3}){3}\b)|(?<hex>\b(?=[0-9a-fA-F]{6,}\b)[a-fA-F]*\d[0-9a-fA-F]*\b)|(?<mon>\b(?i:jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)\b)|(?<num>\d+)", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture, matchTimeoutMilliseconds: 200)]
	private static partial Regex VolatileToken();

	[GeneratedRegex(@"\s+", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
	private static partial Regex WhitespaceRun();
}
