/*
 * Holds a fixed delay for each of three LLM purposes, looked up through For.
 */
using Garneno.Llm;

namespace Garneno.App.Bench;

internal sealed record BenchFakeLlmLatencies(TimeSpan Detection, TimeSpan Synthesis, TimeSpan FirstPass)
{
    public static BenchFakeLlmLatencies None { get; } = new(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);

    /// <summary>
    /// Any purpose other than these three gets zero delay, so None and unlisted purposes add no
    /// wait.
    /// </summary>
    public TimeSpan For(LlmPurpose purpose) => purpose switch
    {
        LlmPurpose.ShapeDetection => Detection,
        LlmPurpose.PackSynthesis => Synthesis,
        LlmPurpose.FirstPass => FirstPass,
        _ => TimeSpan.Zero
    };
}
