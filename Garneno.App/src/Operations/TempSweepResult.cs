namespace Garneno.App.Operations;

/// <summary>Bilan d'un balayage de temporaire.</summary>
/// <param name="DeletedCount">Nombre de fichiers supprimés.</param>
/// <param name="SkippedCount">Nombre de fichiers ignorés.</param>
/// <param name="BytesFreed">Octets libérés au total.</param>
public readonly record struct TempSweepResult(int DeletedCount, int SkippedCount, long BytesFreed);
