/*
 * Defines an immutable value record pairing a start position and length with a label string.
 */
namespace Garneno.Privacy.Ner;

public sealed record NerSpan(int Start, int Length, string Label);
