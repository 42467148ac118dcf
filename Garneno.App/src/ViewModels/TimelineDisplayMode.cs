/*
 * Timeline display choices, stacked or overlaid. Stacked is the default value.
 */
namespace Garneno.App.ViewModels;

public enum TimelineDisplayMode
{
    Stacked,
    Overlaid,
}
