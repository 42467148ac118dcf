/*
 * Exposes the assembly's informational version raw and as a "v"-prefixed display string, falling
 * back to "?.?.?" when the attribute is missing.
 */
using System.Reflection;

namespace Garneno.App;

public static class AppVersionInfo
{
    public static string Display { get; } = BuildDisplay();
    public static string InformationalVersion { get; } = BuildInformationalVersion();

    private static string BuildDisplay()
    {
        string value = BuildInformationalVersion();
        if (string.Equals(value, "?.?.?", StringComparison.Ordinal))
            return "v?.?.?";

        // Cuts build metadata at the first plus sign, so "1.2.3+abc" becomes "v1.2.3".
        int plus = value.IndexOf('+', StringComparison.Ordinal);
        return plus >= 0 ? "v" + value[..plus] : "v" + value;
    }

    private static string BuildInformationalVersion()
    {
        return (typeof(AppVersionInfo).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
            ?? "?.?.?";
    }
}
