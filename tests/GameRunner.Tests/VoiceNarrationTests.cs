using System.Net;
using System.Net.Sockets;
using Drama;
using Pellelor;
using TalkyLlm;
using World;

namespace GameRunner.Tests;

/// <summary>Voice-over of the sample room, spoken by the game server's stand-in.</summary>
public sealed class VoiceNarrationTests : IDisposable
{
    private readonly PellelorServer _server;

    public VoiceNarrationTests()
    {
        // Port 0 makes the OS choose a free port; the probe is stopped so the server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new PellelorServer(port);
    }

    public void Dispose() => _server.Dispose();

    private static GameManifest Room()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "data", "room");
        var built = DramaCompiler.CompileCartridge(FileBundles.ReadDirectory(folder), "room");
        return CartridgeJson.Load(built.Canonical(), "room");
    }

    private TalkyGameServices Talky(GameManifest game)
    {
        var options = GameTalky.Options(game, "voice-tests");
        options.ServerUrl = _server.Url;
        options.PlayerToken = "voice-tests";
        return TalkyGameServices.FromEnvironment(options);
    }

    [Fact]
    public void A_replayed_line_is_voiced_by_the_server_and_holds_its_spoken_length()
    {
        var game = Room();
        using var talky = Talky(game);
        var film = new FilmRecorder();
        var voice = Narration.Build(talky, game, film)!;
        var log = new EventLog();
        var brief = log.Add("mara", "Say", EventRoles.None, "Evening.", ["mara"]);
        var longer = log.Add("mara", "Say", EventRoles.None, "Evening, traveller; every room is taken tonight, I am afraid.", ["mara"]);

        // Dwell returns a function that gives a dwell for each event; it is given the two Say
        // events as episodes and Mara as the cast.
        var dwell = Narration.Dwell(voice, film, true, [new EpisodeRecord(0, brief), new EpisodeRecord(5, longer)],
            [new Entity("mara") { Animate = true, Voice = "woman" }], game.Dialogue)!;

        Assert.Equal("mp3", voice.Format);
        Assert.Matches("^[ab]f_", voice.VoiceOf("mara"));
        // The longer line dwells longer, and even the brief line dwells for more than zero.
        Assert.True(dwell(longer) > dwell(brief));
        Assert.True(dwell(brief) > 0);
    }

    [Fact]
    public async Task A_live_line_streams_pcm_and_its_reveal_rides_the_audio()
    {
        var game = Room();
        using var talky = Talky(game);
        var voice = Narration.Build(talky, game, null)!;
        // The lamp is not marked animate, so it gets no voice.
        voice.Recast([new Entity("mara") { Animate = true, Voice = "" }, new Entity("lamp")]);

        await voice.Speak(7, "mara", "Evening, traveller.");
        await voice.Speak(8, "lamp", "Flicker.");

        // Only Mara's line was voiced, so hers is the clip that is dequeued.
        Assert.True(voice.TryDequeue(out var clip));
        Assert.Equal("mara", clip!.SpeakerId);
        // The playback length of Mara's line equals the duration of the clip it queued.
        Assert.Equal(clip.Duration, voice.Playback(7).Seconds, 6);
        Assert.Equal(new SpeechPlayback(true, true, 1.0, 0, false), voice.Playback(8));   // no voice: spoken at once
    }

    [Fact]
    public async Task The_director_cues_a_line_from_the_model_and_rests_the_next()
    {
        var game = Room();
        using var talky = Talky(game);
        var director = new SpeechDirector(talky.Llm!, game.Llm.Performance);

        var first = await director.PlanAsync("mara", "Evening, traveller.");
        var next = await director.PlanAsync("tobin", "A room, please.");

        Assert.True(first.Tagged);
        // The first plan renders with a "[softly] " tag in front of the text.
        Assert.Equal("[softly] Evening, traveller.", ElevenAudioTags.Render(first, "Evening, traveller."));
        Assert.False(next.Tagged);
    }
}
