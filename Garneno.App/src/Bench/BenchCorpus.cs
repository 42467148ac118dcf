/*
 * A record of counts, byte size and seed, and a record of the corpus's file paths, seeded identity
 * values and shape markers.
 */
using Garneno.Llm;

namespace Garneno.App.Bench;

internal sealed record BenchCorpusOptions(int Files, int Shapes, long BytesPerFile, int Seed);

internal sealed record BenchCorpus(
    IReadOnlyList<string> FilePaths,
    IReadOnlyList<string> SeededIdentityValues,
    IReadOnlyList<string> ShapeMarkers);
