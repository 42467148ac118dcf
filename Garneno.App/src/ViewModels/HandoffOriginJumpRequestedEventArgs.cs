using Garneno.Core.Investigation;

namespace Garneno.App.ViewModels;

/// <summary>Arguments for a request to reopen specific source-backed evidence.</summary>
public sealed class HandoffOriginJumpRequestedEventArgs : EventArgs
{
    /// <summary>Initializes the request.</summary>
    /// <param name="originKind">Kind of object selected by the operator.</param>
    /// <param name="originId">Stable identifier of that object.</param>
    public HandoffOriginJumpRequestedEventArgs(InvestigationOriginKind originKind, string originId)
    {
        // Both values are kept exactly as passed. The receiver gets the kind and the id together
        // to find the evidence to reopen.
        OriginKind = originKind;
        OriginId = originId;
    }

    /// <summary>Origin kind to reopen.</summary>
    public InvestigationOriginKind OriginKind { get; }

    /// <summary>Stable origin identifier to reopen.</summary>
    public string OriginId { get; }
}
