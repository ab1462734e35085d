/*
 * Runs the built gamerunner as a child process against the room cartridge with --no-gateway and
 * checks each mode by exit code, console output and the files it writes. Modes are chosen through
 * environment variables such as TALKY_POSTER, TALKY_TEST_SPEC, TALKY_COMIC and TALKY_EPISODE, and
 * scripted input comes from a STANDIN_KEYS file. Each test gets a temporary folder that is both
 * working directory and cache, and Dispose deletes it. Some runs feed the next: the test-mode
 * episode is read by comic mode, and a saved game is loaded by a second run.
 */
using System.Diagnostics;

namespace GameRunner.Render.Tests;

/// <summary>The program's modes, run as a user runs them: the built gamerunner, its arguments and
/// environment, offline.</summary>
public class ModeTests : IDisposable
{
    static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// The runner is looked up beside this test's build, under the same folder name that sits above
    /// the test's own output folder.
    /// </summary>
    static readonly string Program = Path.GetFullPath(Path.Combine(Bin, "../../../../../004_GameRunnerRender/bin",
        new DirectoryInfo(Bin).Parent!.Name, "net10.0/gamerunner"));
    static readonly string Room = Path.GetFullPath(Path.Combine(Bin, "../../../../data/room"));
    readonly string _dir = Directory.CreateTempSubdirectory("modes").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    (int Code, string Out) Run(Dictionary<string, string> env, params string[] args) => Run(env, () => { }, args);

    // meanwhile: what the user does outside the program while it runs.
    (int Code, string Out) Run(Dictionary<string, string> env, Action meanwhile, params string[] args)
    {
        // Output and errors are redirected and read asynchronously from the start, so the child
        // cannot stall on a full pipe while the test waits.
        var start = new ProcessStartInfo(Program) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Audio goes to OpenAL Soft's null backend, so no sound device is needed.
        start.Environment["ALSOFT_DRIVERS"] = "null";
        start.Environment["TALKY_PLAYER_CACHE_DIR"] = _dir;
        // Test variables are applied last, so they can replace the two defaults set above.
        foreach (var (key, value) in env) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // Runs while the program is live, after both reads have begun.
        meanwhile();
        // Two minutes at most; the returned text is stdout followed by stderr.
        Assert.True(process.WaitForExit(120_000), "the program did not end");
        return (process.ExitCode, output.Result + errors.Result);
    }

    string File(string name) => Path.Combine(_dir, name);

    // The program's data directory when XDG_DATA_HOME is the test's folder.
    string Data(string name) => Path.Combine(_dir, Path.GetFileName(TalkyLlm.TalkyEnvironment.DataDir()), name);

    /// <summary>
    /// Writes a spec for the opening cue: one turn in which the player says Good evening to mara,
    /// then expects an event from mara with the given verb.
    /// </summary>
    string Spec(string verb)
    {
        var path = File(verb + ".json");
        System.IO.File.WriteAllText(path, $$"""
            {"cue":"opening","turns":1,"steps":[{"kind":"say","actor":"player","target":"mara","value":"Good evening"}],
             "events":[{"actor":"mara","verb":"{{verb}}"}]}
            """);
        return path;
    }

    [Fact]
    public void Poster_writes_a_png_of_the_asked_size()
    {
        var (code, _) = Run(new() { ["TALKY_POSTER"] = File("poster.png") }, Room, "--no-gateway", "--size", "320x180");
        Assert.Equal(0, code);
        var png = System.IO.File.ReadAllBytes(File("poster.png"));
        // A PNG's width and height are big-endian 32-bit integers at bytes 16 and 20, in the IHDR
        // chunk after the 8-byte signature.
        Assert.Equal(320, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(180, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        // TALKY_CUE names the cue the poster shows TALKY_POSTER_AT seconds in.
        var missing = Run(new() { ["TALKY_POSTER"] = File("cue.png"), ["TALKY_CUE"] = "nowhere", ["TALKY_POSTER_AT"] = "1" }, Room, "--no-gateway");
        // An unknown cue ends the run with code 1 and a one-line message.
        Assert.Equal((1, "no cue 'nowhere' in room"), (missing.Code, missing.Out.Trim()));
    }

    [Fact]
    public void Test_mode_passes_a_good_spec_and_fails_a_bad_one_and_comic_draws_its_episode()
    {
        // The passing run also records its episode, which comic mode reads below.
        var good = Run(new() { ["TALKY_TEST_SPEC"] = Spec("Say"), ["TALKY_TEST_EPISODE"] = File("run.jsonl") }, Room, "--no-gateway");
        Assert.True(good.Code == 0, good.Out);
        Assert.Contains("ok   event mara Say", good.Out);
        var bad = Run(new() { ["TALKY_TEST_SPEC"] = Spec("Dance") }, Room, "--no-gateway");
        Assert.Equal(1, bad.Code);
        // mara never dances, so the event check fails and the run exits 1.
        Assert.Contains("FAIL event mara Dance", bad.Out);
        System.IO.File.WriteAllText(File("broken.json"), "{\"turns\":");
        var broken = Run(new() { ["TALKY_TEST_SPEC"] = File("broken.json") }, Room, "--no-gateway");
        Assert.Equal(1, broken.Code);
        // A spec cut off mid-object is reported with this prefix.
        Assert.StartsWith("game test spec: ", broken.Out);

        var comic = Run(new() { ["TALKY_COMIC"] = File("comic.png") }, Room, "--no-gateway", "--watch", File("run.jsonl"));
        Assert.True(comic.Code == 0, comic.Out);
        Assert.True(new FileInfo(File("comic.png")).Length > 0);
        // The same episode with every Say line removed makes comic mode exit 1.
        var silent = System.IO.File.ReadLines(File("run.jsonl")).Where(l => !l.Contains("\"verb\":\"Say\""));
        System.IO.File.WriteAllLines(File("silent.jsonl"), silent);
        Assert.Equal(1, Run(new() { ["TALKY_COMIC"] = File("silent.png") }, Room, "--no-gateway", "--watch", File("silent.jsonl")).Code);
    }

    [Fact]
    public void Window_mode_plays_a_typed_turn_and_writes_the_episode()
    {
        // Waits four seconds, types the question, then waits six for the reply.
        System.IO.File.WriteAllLines(File("keys.txt"), ["{wait 4}", "Hello Mara, do you have a room?", "{wait 6}"]);
        var (code, output) = Run(new()
        {
            ["TALKY_AUTOSTART"] = "1", ["TALKY_EPISODE"] = File("played.jsonl"), ["STANDIN_KEYS"] = File("keys.txt"),
        }, Room, "--no-gateway");
        Assert.True(code == 0, output);
        var lines = System.IO.File.ReadLines(File("played.jsonl")).ToList();
        Assert.Equal(6, lines.Count(l => l.Contains("\"verb\":\"Spawn\"")));
        var says = lines.Where(l => l.Contains("\"verb\":\"Say\"")).ToList();
        Assert.Single(says, l => l.Contains("Evening, traveller."));
        // The player's question must be followed by at least one Say from mara.
        var asked = says.FindIndex(l => l.Contains("\"actor\":\"player\"") && l.Contains("do you have a room?"));
        Assert.True(asked >= 0);
        Assert.Contains(says.Skip(asked + 1), l => l.Contains("\"actor\":\"mara\""));
    }

    [Fact]
    public void A_source_edited_while_the_window_is_away_is_played_when_it_comes_back()
    {
        // The copy goes into the program's data folder, which the run reads when XDG_DATA_HOME
        // points at the test folder.
        var source = Data("room/source/room.drama");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        System.IO.File.Copy(Path.Combine(Room, "room.drama"), source);
        // Blur, wait, focus, wait: the edit must land while the window is unfocused.
        System.IO.File.WriteAllLines(File("keys.txt"), ["{blur}", "{wait 5}", "{focus}", "{wait 5}"]);
        var (code, output) = Run(new()
        {
            ["XDG_DATA_HOME"] = _dir, ["TALKY_EPISODE"] = File("played.jsonl"), ["STANDIN_KEYS"] = File("keys.txt"),
        }, () =>
        {
            // Waits until the agent file reports the window unfocused, so the edit happens while
            // it is away.
            Assert.True(SpinWait.SpinUntil(() => System.IO.File.Exists(File("agent.json"))
                && System.IO.File.ReadAllText(File("agent.json")).Contains("\"focused\":false"), 60_000));
            System.IO.File.WriteAllText(source, System.IO.File.ReadAllText(source).Replace("Evening, traveller.", "Evening, stranger."));
        }, Room, "--no-gateway", "--agent-file", File("agent.json"));
        Assert.True(code == 0, output);
        Assert.Contains(System.IO.File.ReadLines(File("played.jsonl")), l => l.Contains("\"value\":\"Evening, stranger."));
    }

    [Fact]
    public void A_save_is_resumed_by_a_click_on_its_row_of_the_load_list()
    {
        var env = new Dictionary<string, string> { ["XDG_DATA_HOME"] = _dir, ["STANDIN_KEYS"] = File("keys.txt") };
        // Escape opens the menu; Save or share..., then Save a copy.
        System.IO.File.WriteAllLines(File("keys.txt"), ["{wait 4}", "{Escape}", "{Down}", "{Enter}", "{Enter}"]);
        Assert.Equal(0, Run(new(env) { ["TALKY_AUTOSTART"] = "1" }, Room, "--no-gateway").Code);
        // The start menu's Load game, then the first row of its list (1280x720).
        System.IO.File.WriteAllLines(File("keys.txt"), ["{Down}", "{Enter}", "{click 640 275}", "{wait 2}"]);
        Assert.Equal(0, Run(new(env) { ["TALKY_EPISODE"] = File("resumed.jsonl") }, Room, "--no-gateway").Code);
        // Exactly one save file exists after the first run.
        var saved = Directory.GetFiles(Data("episodes"), "*.episode.jsonl", SearchOption.AllDirectories).Single();
        var resumed = World.EpisodeJsonl.Decode(System.IO.File.ReadAllText(File("resumed.jsonl")));
        // The resumed episode names the saved one as its parent.
        Assert.Equal(World.EpisodeJsonl.Decode(System.IO.File.ReadAllText(saved)).Meta.Id, resumed.Meta.Parent);
    }
}
