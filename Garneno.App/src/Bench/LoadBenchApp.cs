/*
 * Bare Avalonia application type that the headless bench session starts from.
 */
using Avalonia;
namespace Garneno.App.Bench;

internal sealed class LoadBenchApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<LoadBenchApp>();
}
