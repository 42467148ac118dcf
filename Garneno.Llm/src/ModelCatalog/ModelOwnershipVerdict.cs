namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// Ownership verdict for one (provider, model) pairing.
/// </summary>
public enum ModelOwnershipVerdict
{
    /// <summary>The model's wire id is owned by the provider.</summary>
    OwnedByProvider = 0,

    /// <summary>The model's wire id belongs to a different provider.</summary>
    ForeignToProvider = 1,

    /// <summary>Ownership of the wire id cannot be determined.</summary>
    Unknown = 2,

    /// <summary>Short name of <see cref="OwnedByProvider"/>.</summary>
    Owned = OwnedByProvider,

    /// <summary>Short name of <see cref="ForeignToProvider"/>.</summary>
    Foreign = ForeignToProvider,
}
