/*
 * Hands a ready recovery offer to event subscribers; the offer is stored unchecked.
 */
using System;
using Garneno.App.Services.Recovery;

namespace Garneno.App.ViewModels;

public sealed class RecoveryOfferReadyEventArgs : EventArgs
{
    public RecoveryOfferReadyEventArgs(RecoveryOffer offer)
    {
        Offer = offer;
    }

    public RecoveryOffer Offer { get; }
}
