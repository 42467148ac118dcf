namespace Garneno.App.ViewModels.Settings;

using System;
using System.Collections.Generic;
using Garneno.Llm.ModelCatalog;

/// <summary>Raised after a provider model list call finishes successfully.</summary>
public sealed class EndpointModelsListedEventArgs(
    string providerId,
    IReadOnlyList<ModelEntry> models) : EventArgs {
    /// <summary>
    /// Identifies which provider the listed models belong to, so handlers can ignore results for
    /// other providers.
    /// </summary>
    public string ProviderId { get; } = providerId;
    public IReadOnlyList<ModelEntry> Models { get; } = models;
}
