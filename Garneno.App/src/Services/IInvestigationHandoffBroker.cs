/*
 * Hands an investigation off and returns a result. The dispositions are submitted, AI unavailable,
 * chat busy and chat not ready.
 */
using Garneno.Core.Investigation;

namespace Garneno.App.Services;

public interface IInvestigationHandoffBroker
{
    Task<InvestigationHandoffResult> HandoffAsync(InvestigationHandoff handoff, CancellationToken cancellationToken = default);
}

public enum InvestigationHandoffDisposition
{
    Submitted,
    AiUnavailable,
    ChatBusy,
    ChatNotReady,
}
