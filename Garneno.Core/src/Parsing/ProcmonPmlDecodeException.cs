namespace Garneno.Core.Parsing;

/// <summary>
/// Thrown when a <c>.pml</c> (or otherwise structured-but-unreadable Procmon
/// container) fails to decode.
/// </summary>
/// <remarks>
/// <para>The Procmon <c>.pml</c> binary format is intentionally NOT decoded in
/// this slice — the format is a proprietary, compressed container with
/// per-struct paging that is tied to specific Procmon versions. This type exists so the failure mode
/// is <b>named</b>.</para>
/// </remarks>
internal sealed class ProcmonPmlDecodeException : Exception
{
    public ProcmonPmlDecodeException()
    {
    }

    public ProcmonPmlDecodeException(string message) : base(message)
    {
    }

    public ProcmonPmlDecodeException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
