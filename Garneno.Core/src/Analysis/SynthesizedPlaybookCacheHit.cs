using System;

namespace Garneno.Core.Analysis
{
    /// <summary>Closed vocabulary of wire tokens for the synthesized-negative category.</summary>
    public static class SynthesizedNegativeClassWire
    {
        /// <summary>
        /// These four tokens are the only values ToWire emits and FromWire accepts; changing one
        /// alters what is stored or sent, and FromWire then returns null for the old token.
        /// </summary>
        public const string Insufficient = "insufficient";
        public const string Unparseable = "unparseable";
        /// <summary>
        /// Wire tokens are lowercase and hyphenated, so "guard-rejected" is not the enum name;
        /// FromWire matches exactly and case-sensitively, so "GuardRejected" or "Guard-Rejected"
        /// yields null.
        /// </summary>
        public const string GuardRejected = "guard-rejected";
        /// <summary>
        /// A new enum member needs a constant here plus an arm in both switches, or ToWire throws
        /// for it.
        /// </summary>
        public const string CallFailed = "call-failed";

        /// <summary>The wire token for a category value; unknown values throw — a renamed enum must not silently drift into a different category on the wire.</summary>
        public static string ToWire(this SynthesizedNegativeClass value) => value switch
        {
            SynthesizedNegativeClass.Insufficient => Insufficient,
            SynthesizedNegativeClass.Unparseable => Unparseable,
            SynthesizedNegativeClass.GuardRejected => GuardRejected,
            SynthesizedNegativeClass.CallFailed => CallFailed,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown synthesized-negative class."),
        };

        /// <summary>Reverses <see cref="ToWire"/>; unknown tokens yield null.</summary>
        public static SynthesizedNegativeClass? FromWire(string value) => value switch
        {
            Insufficient => SynthesizedNegativeClass.Insufficient,
            Unparseable => SynthesizedNegativeClass.Unparseable,
            GuardRejected => SynthesizedNegativeClass.GuardRejected,
            CallFailed => SynthesizedNegativeClass.CallFailed,
            _ => null,
        };
    }

    /// <summary>A synthesized playbook served from the cache tier; playbook-specific, so it stays out of the synthesis-agnostic cache capability.</summary>
    public sealed record SynthesizedPlaybookCacheHit(
        AnalysisPlaybook Playbook,
        string SynthesisModelId,
        int? PromptVersion,
        DateTimeOffset SynthesizedUtc,
        bool FromMemoryTier,
        int RefreshAttemptCount = 0,
        DateTimeOffset? LastRefreshFailureUtc = null,
        string RefreshTargetModelId = null,
        int? RefreshTargetPromptVersion = null);
}
