/*
 * Maps log severities to fixed chart colors, which are parsed once when the class initializes.
 */
using Garneno.Core.Models;
using SkiaSharp;

namespace Garneno.App.ViewModels;

/// <summary>
/// Centralized severity color palette.
/// </summary>
internal static class SeverityBrushes
{
public static readonly SKColor Error = SKColor.Parse("#C2185B");
public static readonly SKColor Warn = SKColor.Parse("#F57C00");
public static readonly SKColor Info = SKColor.Parse("#1976D2");
public static readonly SKColor Debug = SKColor.Parse("#757575");
public static readonly SKColor Trace = SKColor.Parse("#BDBDBD");
public static readonly SKColor Unknown = SKColor.Parse("#E0E0E0");

/// <summary>
/// Fatal uses Error's color, and any value not listed here falls back to Unknown.
/// </summary>
public static SKColor Color(Severity severity) => severity switch
{
Severity.Fatal or Severity.Error => Error,
Severity.Warn => Warn,
Severity.Info => Info,
Severity.Debug => Debug,
Severity.Trace => Trace,
_ => Unknown
};
}
