/*
 * Tests that JsonFileSettingsStore writes settings to one JSON file and reads them back, using a
 * fresh store instance for each read so nothing can come from memory. The tests cover a round trip
 * of nested values, a stale second writer whose save must not undo another writer's change,
 * recovery after the file is corrupted, and migration of an older schema version on load. Each
 * test works in its own temporary folder, and Dispose deletes that folder.
 */
using System.Text.Json;
using Garneno.Storage.Settings;
using Xunit;

namespace Garneno.Tests.Storage;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder and
    /// no settings file is shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garneno-settings-").FullName;

    private string SettingsPath => Path.Combine(_dir, "settings.json");

    /// <summary>
    /// Recursive delete also removes any extra files a store may have written beside settings.json.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SavedSettingsLoadBackEqualInANewStore()
    {
        // The folder starts empty, so this load runs with no file on disk and must yield exactly
        // the defaults.
        Assert.Equal(AppSettings.CreateDefault(), await new JsonFileSettingsStore(SettingsPath).LoadAsync());

        // The edits reach strings, flags, dictionaries of lists, nested records and the
        // recent-project list, so every shape must survive serialization.
        var edited = (AppSettings.CreateDefault() with
        {
            LlmProviderType = "OpenAiCompatible",
            LlmBaseUrl = "http://localhost:8000/v1",
            MemoryBudgetMode = "percent",
            SyslogEnabled = true,
            CustomHeadersByProvider = new Dictionary<string, IReadOnlyList<CustomHeader>>
            {
                ["vllm"] = [new CustomHeader("X-Team", "ops", IsSensitive: false)],
            },
            PurposeModelFallbackChain = new Dictionary<string, IReadOnlyList<string>> { ["ChatAgent"] = ["m1", "m2"] },
            UpdateCheck = UpdateCheckSettings.CreateDefault() with { DismissedUpdateVersion = "1.2.3" },
            ReportIdentity = new ReportIdentitySettings(Name: "Ana", Company: "Acme"),
        }).WithAddedRecentProject("/logs/a");
        await new JsonFileSettingsStore(SettingsPath).SaveAsync(edited);

        // A third store instance reads only from disk, so the equality below proves the file holds
        // every edited value.
        var loaded = await new JsonFileSettingsStore(SettingsPath).LoadAsync();
        Assert.Equal(edited, loaded);
        // The nested values are checked one by one as well, so a failure names the field that was
        // lost.
        Assert.Equal("1.2.3", loaded.UpdateCheck.DismissedUpdateVersion);
        Assert.Equal(["m1", "m2"], loaded.PurposeModelFallbackChain["ChatAgent"]);
    }

    [Fact]
    public async Task SaveKeepsAnotherWritersEditToADifferentSetting()
    {
        // Two store instances point at the same file and act as two independent writers.
        var first = new JsonFileSettingsStore(SettingsPath);
        var second = new JsonFileSettingsStore(SettingsPath);
        await first.SaveAsync(AppSettings.CreateDefault());
        // The second writer takes its snapshot before the first writer changes Theme, so the
        // snapshot is stale.
        var seenBySecond = await second.LoadAsync();

        await first.UpdateAsync(s => s with { Theme = "dark" });
        // The stale snapshot still holds the old Theme, and only SyslogUdpPort differs from what
        // this store loaded. For both assertions to pass, the save must merge that one change into
        // the file instead of writing the whole snapshot back.
        await second.SaveAsync(seenBySecond with { SyslogUdpPort = 5514 });

        var merged = await new JsonFileSettingsStore(SettingsPath).LoadAsync();
        Assert.Equal("dark", merged.Theme);
        Assert.Equal(5514, merged.SyslogUdpPort);
    }

    [Fact]
    public async Task CorruptFileFailsTheLoadAndTheNextSaveReplacesIt()
    {
        var store = new JsonFileSettingsStore(SettingsPath);
        await store.SaveAsync(AppSettings.CreateDefault());
        // The valid file is overwritten with truncated JSON that stops in the middle of the Theme
        // value.
        await File.WriteAllTextAsync(SettingsPath, "{ \"SchemaVersion\": 26, \"Theme\": ");

        // ThrowsAnyAsync also accepts exception types derived from JsonException, so the test does
        // not depend on which parse error the truncation causes.
        await Assert.ThrowsAnyAsync<JsonException>(() => store.LoadAsync());

        // Saving must still work while the file on disk cannot be parsed, and it replaces the
        // broken content.
        await store.SaveAsync(AppSettings.CreateDefault() with { Theme = "dark" });
        Assert.Equal("dark", (await new JsonFileSettingsStore(SettingsPath).LoadAsync()).Theme);
    }

    [Fact]
    public async Task OldSchemaIsMigratedOnLoad()
    {
        // Schema version 7 with old model ids: loading it must run every migration step up to the
        // current version.
        await File.WriteAllTextAsync(SettingsPath, """
            { "SchemaVersion": 7, "LlmModel": "claude-opus-4-7", "MemoryTier": "auto", "Theme": "system", "DisplayMode": "Light",
              "PurposeModelFallbackChain": { "ChatAgent": ["claude-sonnet-4-6", "claude-haiku-4-5-20251001"] } }
            """);

        var loaded = await new JsonFileSettingsStore(SettingsPath).LoadAsync();

        Assert.Equal(AppSettings.CurrentSchemaVersion, loaded.SchemaVersion);
        // The old primary model id maps to its successor, and the missing reasoning effort is set
        // to "Max".
        Assert.Equal("claude-opus-5", loaded.LlmModel);
        Assert.Equal("Max", loaded.LlmReasoningEffort);
        // The fallback chain gains the new primary model at the front, the old sonnet id becomes
        // its successor, and the haiku id is kept unchanged.
        Assert.Equal(["claude-opus-5", "claude-sonnet-5", "claude-haiku-4-5-20251001"], loaded.PurposeModelFallbackChain["ChatAgent"]);
    }
}
