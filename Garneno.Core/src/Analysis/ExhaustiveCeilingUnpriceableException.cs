namespace Garneno.Core.Analysis;

/// <summary>
/// Thrown when the pre-flight cost ceiling of an exhaustive sweep CANNOT be enforced: the
/// selected model has no catalog price, and the pricing catalog has no priced rows to bound
/// it from. The user MUST resolve an unenforceable ceiling. This is therefore a distinct,
/// named failure that the UI can prompt on, rather than a generic error or a silent
/// pass-through.
/// </summary>
public sealed class ExhaustiveCeilingUnpriceableException : InvalidOperationException
{
    /// <summary>
    /// Only ForModel sets WireModelId, so instances built through these constructors leave it
    /// unset.
    /// </summary>
    public ExhaustiveCeilingUnpriceableException()
        : base("The exhaustive sweep's cost ceiling cannot be enforced: "
             + "the model has no catalog price and the catalog has no priced rows to bound it.")
    {
    }

    public ExhaustiveCeilingUnpriceableException(string message)
        : base(message)
    {
    }

    public ExhaustiveCeilingUnpriceableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// The wire model id whose ceiling could not be priced.
    /// </summary>
    public string WireModelId { get; private init; }

    /// <summary>
    /// Factory for the common case. The UI catches this and prompts the user.
    /// </summary>
    public static ExhaustiveCeilingUnpriceableException ForModel(string wireModelId)
    {
        // Rejects a null, empty or whitespace id, so a thrown instance from this factory always
        // names a model.
        ArgumentException.ThrowIfNullOrWhiteSpace(wireModelId);
        // The init accessor is private, so WireModelId can only be assigned here inside the class;
        // the message tells the user that only the run-without-ceiling opt-in lets the sweep
        // start.
        return new ExhaustiveCeilingUnpriceableException(
                message: $"Cost ceiling cannot be enforced for '{wireModelId}' — the model has no catalog price and the pricing catalog has no priced rows to derive a conservative upper bound from. The sweep will not start without the explicit run-without-ceiling opt-in.")
        {
            WireModelId = wireModelId,
        };
    }
}
