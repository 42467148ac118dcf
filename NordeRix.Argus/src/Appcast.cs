/*
 * Defines the immutable records that System.Text.Json fills from the update-check appcast JSON: a
 * top-level object holding the latest release details and an optional minimum supported version
 * string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NordeRix.Argus;


/// <summary>
/// Strongly-typed appcast document returned by the update-check service.
/// </summary>
public sealed record Appcast(
    [property: JsonPropertyName("latest")]     AppcastLatest Latest,
    [property: JsonPropertyName("minSupported")] string? MinSupported = null);

/// <summary>
/// Downloads maps string keys to string values; nothing here restricts which keys appear.
/// </summary>
public sealed record AppcastLatest(
    [property: JsonPropertyName("version")]    string Version,
    [property: JsonPropertyName("released")]   DateTimeOffset Released,
    [property: JsonPropertyName("notesUrl")]   string NotesUrl,
    [property: JsonPropertyName("downloads")]  IReadOnlyDictionary<string, string> Downloads);
