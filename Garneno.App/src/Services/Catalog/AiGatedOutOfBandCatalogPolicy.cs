/*
 * Allows out-of-band catalog fetches only while the injected availability service reports
 * available, reading its flag fresh on each call.
 */
using System;
using Garneno.Llm.ModelCatalog.OutOfBand;

namespace Garneno.App.Services.Catalog;

public sealed class AiGatedOutOfBandCatalogPolicy : IOutOfBandCatalogPolicy
{
    private readonly IAiAvailabilityService _availability;

    public AiGatedOutOfBandCatalogPolicy(IAiAvailabilityService availability)
    {
        ArgumentNullException.ThrowIfNull(availability);
        _availability = availability;
    }

    public bool IsFetchAllowed() => _availability.IsAvailable;
}
