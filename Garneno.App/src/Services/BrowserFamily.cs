/*
 * Names browser families; Unknown is the zero value that a default instance takes.
 */
namespace Garneno.App.Services;

public enum BrowserFamily
{
    Unknown,
    Chrome,
    Edge,
    Brave,
    Vivaldi,
    Opera,
    Chromium,
    Firefox,
    Safari,
}
