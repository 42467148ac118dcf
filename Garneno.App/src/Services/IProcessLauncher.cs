/*
 * Starts an executable with an argument list and returns nothing.
 */
namespace Garneno.App.Services;

public interface IProcessLauncher
{
    void Launch(string executablePath, IReadOnlyList<string> arguments);
}
