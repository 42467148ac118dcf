namespace Garneno.Storage.Settings;

/// <summary>
/// Sampling / reasoning overrides for one (provider, model) pair. Every property is
/// nullable — <see langword="null"/> means "factory default, do not touch".
/// </summary>
/// <remarks>
/// <para>
/// This is a plain value-semantics type: records for <see cref="Equals(KnobOverrides)"/>,
/// <see cref="ToString"/> and <see cref="GetHashCode"/>, with every property init-only,
/// meaning <c>with</c> still works. There is no <c>Load</c> factory: this type has no
/// persistence of its own.
/// </para>
/// <para>
/// <see cref="Empty"/> means "no row, every knob at its factory default".
/// </para>
/// </remarks>
public sealed record KnobOverrides
{
    /// <summary>
    /// The shared <see cref="Empty"/> instance. <see cref="KnobOverrides"/> is immutable, so
    /// sharing one instance is safe.
    /// </summary>
    public static KnobOverrides Empty { get; } = new();

    /// <summary>
    /// Null leaves the factory temperature in place; there is no range check here, so any double is
    /// stored as given.
    /// </summary>
    public double? Temperature { get; init; }

    public double? TopP { get; init; }

    /// <summary>
    /// An int, unlike the two double knobs above it; null means the factory value.
    /// </summary>
    public int? TopK { get; init; }

    /// <summary>
    /// Null and "" both count as unset for IsEmpty, so an empty string is treated as carrying no
    /// override.
    /// </summary>
    public string? ThinkingEffort { get; init; }

    /// <summary>The composite store key for <paramref name="providerName"/> + <paramref name="modelId"/>.</summary>
    /// <remarks>
    /// <paramref name="modelId"/> is nullable only so a genuinely null model id (unconfigured, not
    /// yet discovered) still yields a usable composite: <c>null</c> and <c>""</c> both collapse
    /// to the trailing <c>::</c>.
    /// </remarks>
    public static string KeyFor(string providerName, string? modelId)
    {
        // Null, empty or whitespace provider names throw, so every key starts with a real provider
        // segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        // Example: ("openai", "gpt") gives "openai::gpt", while ("openai", null) gives "openai::".
        return string.IsNullOrEmpty(modelId)
            ? $"{providerName}::"
            : $"{providerName}::{modelId}";
    }

    /// <summary><c>true</c> when every numeric knob is null and the thinking effort is null or empty—a row carrying no overrides at all.</summary>
    /// <remarks>
    /// Vacuously <c>true</c> for <see cref="Empty"/> (all inputs null).
    /// </remarks>
    public bool IsEmpty => Temperature is null && TopP is null && TopK is null && string.IsNullOrEmpty(ThinkingEffort);
}
