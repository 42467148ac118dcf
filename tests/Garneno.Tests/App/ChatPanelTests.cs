using Garneno.Agent;
using Garneno.App.Bench;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.Llm;
using Garneno.Storage.Settings;
using Garneno.Tests.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.App;

public class ChatPanelTests
{
    /// <summary>
    /// Each string is returned in order, one per model call.
    /// </summary>
    private static Task<(ChatPanelViewModel Chat, ScriptedLlm Model)> CreateAsync(bool withKey, params string[] replies)
        => CreateAsync(withKey, ScriptedLlm.Replying(replies));

    private static async Task<(ChatPanelViewModel Chat, ScriptedLlm Model)> CreateAsync(bool withKey, ScriptedLlm model)
    {
        // Settings and the stamp file go into a fresh temp folder so runs share no state.
        var dir = Directory.CreateTempSubdirectory("garneno-chat-");
        var settings = new JsonFileSettingsStore(Path.Combine(dir.FullName, "settings.json"));
        // The seeded store supplies an API key. The empty one leaves availability without a key,
        // which is what NeedsApiKey reports.
        var credentials = withKey ? BenchInMemoryCredentialStore.CreateSeeded() : new BenchInMemoryCredentialStore();
        var availability = new AiAvailabilityService(settings, credentials,
            new LlmReachabilityTracker(TimeProvider.System, NullLogger<LlmReachabilityTracker>.Instance),
            new JsonFileKeyValidationStampStore(Path.Combine(dir.FullName, "stamp.json"), NullLogger<JsonFileKeyValidationStampStore>.Instance),
            TimeProvider.System, NullLogger<AiAvailabilityService>.Instance);
        // Availability is refreshed first, so the key state is known before the panel is built.
        await availability.RefreshAsync();
        var agent = new ChatAgent(model, null, null, 4096, null, new AppSettingsAgentSnapshotProvider(settings));
        return (new ChatPanelViewModel(agent, availability, NullLogger<ChatPanelViewModel>.Instance), model);
    }

    [Fact]
    public async Task AMessageSentThroughTheComposerReachesTheModelAndItsReplyJoinsTheTranscript()
    {
        var (chat, model) = await CreateAsync(withKey: true, "The service restarted twice.", "At 09:14 both times.");

        chat.InputText = "What happened to the service?";
        await chat.SendCommand.ExecuteAsync(null);
        chat.InputText = "When?";
        await chat.SendCommand.ExecuteAsync(null);

        // Turns holds one entry per model call: that call's user message.
        Assert.Equal(["What happened to the service?", "When?"], model.Turns);
        Assert.Contains("LILA", model.SystemPrompt);
        Assert.Equal(
            ["What happened to the service?", "The service restarted twice.", "When?", "At 09:14 both times."],
            chat.Messages.Select(m => m.Content));
        // Once each send completes, the panel is idle again and the composer is cleared.
        Assert.True(chat.IsIdle);
        Assert.Empty(chat.InputText);
    }

    [Fact]
    public async Task WithoutAnApiKeyTheComposerCannotSend()
    {
        var (chat, model) = await CreateAsync(withKey: false, "unused");

        chat.InputText = "Hello?";

        Assert.True(chat.NeedsApiKey);
        // Without a key the command cannot execute, so the model is never called.
        Assert.False(chat.SendCommand.CanExecute(null));
        Assert.Empty(model.Turns);
    }

    [Fact]
    public async Task AFailedTurnShowsAnErrorCardWhoseRetryAsksTheSameQuestionAgain()
    {
        // The first call fails with a rate-limit error and the second succeeds.
        var (chat, model) = await CreateAsync(withKey: true, new ScriptedLlm(
            () => throw new LlmRateLimitedException("slow down", 429, TimeSpan.FromSeconds(1)),
            () => new LlmResponse("Two restarts.", "end_turn", new TokenUsage(40, 20))));

        chat.InputText = "What happened?";
        await chat.SendCommand.ExecuteAsync(null);
        var card = Assert.Single(chat.Messages, m => m.IsErrorCard);
        Assert.True(card.OffersRetry);

        // The retry resends the same question. Afterwards the transcript holds only the question
        // and the reply, with no error card and no repeated question.
        await card.RetryCommand!.ExecuteAsync(null);

        Assert.Equal(["What happened?", "What happened?"], model.Turns);
        Assert.Equal(["What happened?", "Two restarts."], chat.Messages.Select(m => m.Content));
    }
}
