namespace Garneno.App.ViewModels;

/// <summary>One read-only row of the Settings fallback-chain list: a purpose and its chain.</summary>
public sealed record FallbackChainRow(string Label, string ChainDisplay);
