/*
 * An exception that carries a message and, through its three-string constructor, an expected and
 * an actual SHA-256 string.
 */
namespace Garneno.Privacy.Ner;


public sealed class ModelIntegrityException : Exception
{
	public ModelIntegrityException() { }
	public ModelIntegrityException(string message) : base(message) { }
	public ModelIntegrityException(string message, string expectedSha256, string actualSha256) : base(message) { ExpectedSha256 = expectedSha256; ActualSha256 = actualSha256; }
	public ModelIntegrityException(string message, Exception innerException) : base(message, innerException) { }

	/// <summary>
	/// Both hash properties stay null unless the three-string constructor was used, so readers must
	/// handle null.
	/// </summary>
	public string? ExpectedSha256 { get; }
	public string? ActualSha256 { get; }
}
