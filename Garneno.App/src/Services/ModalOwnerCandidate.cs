using System.Runtime.InteropServices;

namespace Garneno.App.Services;

/// <summary>
/// Visibility and activation state of a candidate owner window.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct ModalOwnerCandidate(bool IsVisible, bool IsActive);
