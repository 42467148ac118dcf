namespace Garneno.App.ViewModels;

/// <summary>The result of a redaction-dialog drag: the selection rectangle in image-display pixels.</summary>
public sealed record DrawnRedaction(double X, double Y, double Width, double Height, double DisplayWidth, double DisplayHeight);
