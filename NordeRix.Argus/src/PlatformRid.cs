using System.Runtime.InteropServices;

namespace NordeRix.Argus;

/// <summary>Produces platform identifiers such as "win-x64".</summary>
public static class PlatformRid
{
    /// <summary>
    /// Detects the current machine's platform triple using .NET's OS + architecture detection.
    /// </summary>
    public static string Detect()
    {
        // Unlisted architectures map to "unknown". The result therefore always has the os-arch
        // shape, e.g. "osx-arm64", and "unknown-unknown" at worst.
        string arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64   => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86   => "x86",
            Architecture.Arm   => "arm",
            _                  => "unknown",
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return $"win-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))     return $"osx-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))   return $"linux-{arch}";

        return $"unknown-{arch}";
    }
}
