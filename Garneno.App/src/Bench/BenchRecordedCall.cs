/*
 * Value-compared record of one call's purpose, system prompt and user content.
 */
using Garneno.Llm;

namespace Garneno.App.Bench;

internal sealed record BenchRecordedCall(
    LlmPurpose Purpose,
    string SystemPrompt,
    string UserContent);
