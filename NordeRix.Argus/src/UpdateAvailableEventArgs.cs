namespace NordeRix.Argus;

/// <summary>Payload for the UpdateAvailable event.</summary>
public sealed record UpdateAvailableEventArgs(AppcastLatest Latest, string MinSupported);
