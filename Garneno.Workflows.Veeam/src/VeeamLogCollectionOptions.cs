namespace Garneno.Workflows.Veeam;

/// <summary>What a collection gathers: the time window, the roles whose logs to copy, and whether the experimental SSH path may be used.</summary>
public sealed record VeeamLogCollectionOptions(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    bool IncludeServer,
    bool IncludeProxy,
    bool IncludeRepository,
    bool SshExperimentalEnabled);
