namespace Garneno.Core.Parsing;

using System.Runtime.InteropServices;

/// <summary>
///     A detail-field string's packed header: Latin-1-versus-UTF-16 and the length in that encoding.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct ProcmonPmlStringInfo(bool IsAscii, int Count);
