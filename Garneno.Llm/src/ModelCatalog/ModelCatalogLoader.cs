using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// Loads <c>model_catalog.json</c>, shipped beside the assemblies. The search starts in
/// <c>startingDirectory</c> (default: the application's base directory) and walks up the parents.
/// The first successful load is kept. Throws <see cref="InvalidOperationException"/> when the file
/// is missing or malformed.
/// </summary>
public sealed class ModelCatalogLoader
{
    public const string FileName = "model_catalog.json";

    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    private readonly string _startingDirectory;
    private readonly Lock _lock = new();
    private ModelCatalog? _loaded;

    public ModelCatalogLoader(string? startingDirectory = null)
    {
        _startingDirectory = startingDirectory ?? AppContext.BaseDirectory;
    }

    public ModelCatalog Load()
    {
        lock (_lock)
        {
            return _loaded ??= LoadFrom(FindCatalogFile());
        }
    }

    /// <summary>Parses a catalog from JSON text.</summary>
    public static ModelCatalog Parse(string json)
    {
        try
        {
            var catalog = JsonSerializer.Deserialize<ModelCatalog>(json, JsonOptions);
            if (catalog is null || catalog.Providers.Count == 0)
            {
                throw new InvalidOperationException("The model catalog lists no providers.");
            }
            return catalog;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"The model catalog is not valid JSON: {ex.Message}", ex);
        }
    }

    private static ModelCatalog LoadFrom(string path) => Parse(File.ReadAllText(path));

    private string FindCatalogFile()
    {
        for (var dir = new DirectoryInfo(_startingDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, FileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new InvalidOperationException($"{FileName} was not found in {_startingDirectory} or any parent directory.");
    }
}
