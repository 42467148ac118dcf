namespace Garneno.App.ViewModels;

/// <summary>
/// One column cell on a <see cref="MatrixRow"/>.
/// </summary>
/// <param name="Value">Raw integer feeding the gradient.</param>
/// <param name="Display">User-facing formatted string (empty when zero).</param>
/// <param name="ColorHex">Pre-computed Avalonia colour string.</param>
public sealed record MatrixCell(int Value, string Display, string ColorHex);
