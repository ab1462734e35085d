/*
 * Runs TalkyGameServices against a local PellelorServer and checks dialogue, speech, billing,
 * player install and model fall-through. The class fixture starts that server on a free loopback
 * port and sets the Talky environment variables. FromEnvironment then finds the server and a
 * temporary player cache, with token, auth proxy and TTS cache cleared. All tests share one
 * server, so they count calls by route in its Calls log or compare recent entries. CreditRequired
 * is set back in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using Pellelor;
using TalkyLlm;

namespace TalkyLlm.Tests;

/// <summary>Starts the Pellelor stand-in on a free loopback port and points the environment at it, as the README does.</summary>
public sealed class PellelorFixture : IDisposable
{
    /// <summary>
    /// Temporary folder used as the player cache directory and deleted when the fixture is
    /// disposed.
    /// </summary>
    private readonly string _cache = Directory.CreateTempSubdirectory("talky-tests").FullName;

    public PellelorFixture()
    {
        // Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        // the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new PellelorServer(port);
        Environment.SetEnvironmentVariable(TalkyEnvironment.ServerUrl, Server.Url);
        Environment.SetEnvironmentVariable(TalkyEnvironment.PlayerCacheDir, _cache);
        // Passing null removes these variables, so values set outside the test process are not
        // seen.
        Environment.SetEnvironmentVariable(TalkyEnvironment.PlayerToken, null);
        Environment.SetEnvironmentVariable(TalkyEnvironment.AuthProxy, null);
        Environment.SetEnvironmentVariable(TalkyEnvironment.TtsCache, null);
    }

    public PellelorServer Server { get; }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(_cache, true);
    }
}

public sealed class TalkyGameServicesTests(PellelorFixture fixture) : IClassFixture<PellelorFixture>
{
    private readonly PellelorServer _server = fixture.Server;

    private static readonly TalkyMessage[] Prompt =
        [TalkyMessage.System("You are Mara, the innkeeper."), TalkyMessage.User("Player says: \"Where is the key?\"")];

    /// <summary>Services as the game builds them per cartridge: one dialog brain over the given models.</summary>
    private static TalkyGameServices Services(ITalkyBrowserOpener? opener = null, params string[] models)
    {
        // The dialog settings from options.Dialogue() are changed in place before FromEnvironment
        // reads the options.
        var options = new TalkyGameOptions("talky-tests") { Title = "Tests", BrowserOpener = opener };
        var dialog = options.Dialogue();
        foreach (var model in models) dialog.Models.Add(model);
        dialog.FallThroughRefusals = true;
        dialog.Metadata["phase"] = "dialog";
        return TalkyGameServices.FromEnvironment(options);
    }

    /// <summary>
    /// Counts calls on one route across the server log that every test in the class shares.
    /// </summary>
    private int Count(string route) => _server.Calls.Count(call => call.Route == route);

    [Fact]
    public async Task Dialogue_answers_buffered_and_streamed()
    {
        using var talky = Services(null, "npc/model");
        Assert.True(talky.HasBackend);
        // The reply echoes the player's quoted words after a "Dialog: " prefix.
        Assert.Equal("Dialog: Where is the key?", await talky.Dialogue().RespondAsync(Prompt));

        var updates = new List<string>();
        var streaming = Assert.IsAssignableFrom<ITalkyStreamingDialogue>(talky.Dialogue());
        var streamed = await streaming.RespondStreamingAsync(Prompt, (text, _) => { updates.Add(text); return Task.CompletedTask; });
        Assert.Equal("Dialog: Where is the key?", streamed);
        // Each update carries the text so far. There must be at least two, and the last equals the
        // final reply.
        Assert.True(updates.Count > 1);
        Assert.Equal(streamed, updates[^1]);
        Assert.Equal("npc/model", _server.Calls.Last(call => call.Route == "pellelor/v1/generate/stream").Model);
    }

    [Fact]
    public async Task Speech_is_audio_as_long_as_its_text_streamed_and_cached()
    {
        using var talky = Services();
        // Builds a speech request with fixed model and voice for the given text and audio format.
        TalkyGenerateRequest Line(string text, string format) => new() { Model = "tts/kokoro", Voice = "af_bella", Prompt = text, Format = format };

        var brief = await talky.Tts!.SynthesizeAsync(Line("Hi.", "pcm"));
        Assert.True(brief.Succeeded);

        var chunks = new List<byte>();
        var streaming = Assert.IsAssignableFrom<ITalkyStreamingTts>(talky.Tts);
        var streamed = await streaming.SynthesizeStreamingAsync(Line("Welcome back, friend.", "wav"),
            (audio, _) => { chunks.AddRange(audio.ToArray()); return Task.CompletedTask; });
        Assert.NotEmpty(chunks);
        // The chunks, joined in arrival order, equal the final audio bytes.
        Assert.Equal(streamed.AudioBytes, chunks.ToArray());

        // The same line again comes from the disk cache, not the server.
        var calls = Count("pellelor/v1/tts");
        Assert.Equal(brief.AudioBytes, (await talky.Tts.SynthesizeAsync(Line("Hi.", "pcm"))).AudioBytes);
        Assert.Equal(calls, Count("pellelor/v1/tts"));
    }

    [Fact]
    public async Task Billing_reads_unpaid_and_the_portal_opens_in_the_browser()
    {
        var opener = new Opener();
        using var talky = Services(opener);
        await talky.Billing.RefreshAsync();

        Assert.True(talky.Billing.Configured);
        Assert.False(talky.Billing.Unavailable);
        Assert.True(talky.Billing.NeedsCredit);

        talky.Billing.OpenPortal();
        // Polls Tick every 10 ms for up to 500 rounds, about five seconds, until IsOpeningPortal
        // clears.
        for (var i = 0; i < 500 && talky.Billing.IsOpeningPortal; i++)
        {
            await Task.Delay(10);
            talky.Billing.Tick();
        }
        Assert.Equal("portal_opened", talky.Billing.Notice);
        Assert.StartsWith(_server.Url, opener.Opened!.ToString());
    }

    [Fact]
    public async Task Player_installs_once_and_its_token_is_reused()
    {
        // Two service instances in turn; the second must reuse the token the first obtained
        // instead of installing again.
        for (var run = 0; run < 2; run++)
        {
            using var talky = Services(null, "npc/model");
            await talky.Dialogue().RespondAsync(Prompt);
        }

        // The count covers the whole shared log, so only one install happens across the class.
        Assert.Equal(1, Count("players/install"));
        // The install call carries no token, and the generate calls after it do.
        Assert.Null(_server.Calls.Single(call => call.Route == "players/install").Token);
        var tokens = _server.Calls.Where(call => call.Route == "pellelor/v1/generate").TakeLast(2).Select(call => call.Token).ToArray();
        Assert.NotNull(tokens[0]);
        Assert.Equal(tokens[0], tokens[1]);
    }

    [Fact]
    public async Task Payment_required_asks_for_action_and_does_not_try_the_next_model()
    {
        using var talky = Services(null, "paid/first", "paid/second");
        // The server demands payment until the finally block resets it for later tests.
        _server.CreditRequired = true;
        try
        {
            var error = await Assert.ThrowsAsync<TalkyLlmException>(() => talky.Llm!.GenerateAsync(
                new TalkyGenerateRequest { Model = "paid/first", Messages = { TalkyMessage.User("Hello") } }));
            Assert.Equal(402, error.StatusCode);
            Assert.True(error.RequiresAction);

            // Dialogue turns the 402 into a payment_required refusal and never calls the second
            // listed model.
            var refused = await Assert.ThrowsAsync<TalkyDialogueException>(() => talky.Dialogue().RespondAsync(Prompt));
            Assert.Equal("payment_required", refused.Code);
            Assert.DoesNotContain(_server.Calls, call => call.Model == "paid/second");
        }
        finally
        {
            _server.CreditRequired = false;
        }
    }

    [Fact]
    public async Task Dialogue_falls_through_to_the_next_model_when_one_is_down()
    {
        _server.TakeDown("down/model");
        using var talky = Services(null, "down/model", "up/model");

        Assert.Equal("Dialog: Where is the key?", await talky.Dialogue().RespondAsync(Prompt));
        // Both models appear in the last two generate calls, in list order.
        var models = _server.Calls.Where(call => call.Route == "pellelor/v1/generate").TakeLast(2).Select(call => call.Model);
        Assert.Equal(["down/model", "up/model"], models);
    }

    [Theory]
    [InlineData("He said \"hi\" and \"bye\"", "Dialog: (echo) bye")]
    [InlineData("say \"hi\"", "Dialog: (echo) hi")]
    [InlineData("\"hi\" she said", "Dialog: (echo) hi")]
    [InlineData("  (echo) plain words ", "Dialog: (echo) plain words")]
    public async Task Offline_echo_answers_every_brain_without_a_backend(string line, string reply)
    {
        // Offline services have no backend or billing. Dialogue and sense both echo the last
        // quoted phrase after "Dialog: (echo) "; with no quotes they use the trimmed line, without
        // adding a second "(echo)".
        using var talky = TalkyGameServices.Offline(new TalkyGameOptions("talky-tests"));

        Assert.False(talky.HasBackend);
        Assert.False(talky.Billing.Configured);
        Assert.Equal(reply, await talky.Dialogue("any").RespondAsync([TalkyMessage.User(line)]));
        Assert.Equal(reply, await talky.Sense().RespondAsync([TalkyMessage.System("x"), TalkyMessage.User(line)]));
    }

    private sealed class Opener : ITalkyBrowserOpener
    {
        public Uri? Opened { get; private set; }

        /// <summary>
        /// Records the URI and reports success without opening anything.
        /// </summary>
        public bool Open(Uri uri)
        {
            Opened = uri;
            return true;
        }
    }
}
