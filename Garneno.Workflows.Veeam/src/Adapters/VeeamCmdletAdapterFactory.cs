/*
 * Maps a VBR release family to a new adapter; Unknown or any other unlisted value falls back to
 * VBR 13 with a notice, while listed families get a null notice.
 */
namespace Garneno.Workflows.Veeam.Adapters;

internal static class VeeamCmdletAdapterFactory
{
    internal static (IVeeamCmdletAdapter Adapter, string? Notice) Create(VbrReleaseFamily family) => family switch
    {
        VbrReleaseFamily.VBR12  => (new VBR12Adapter(), null),
        VbrReleaseFamily.VBR121 => (new VBR121Adapter(), null),
        VbrReleaseFamily.VBR13  => (new VBR13Adapter(), null),
        _                        => (new VBR13Adapter(), "VBR version is not officially supported; using VBR 13 compatibility mode.")
    };
}
