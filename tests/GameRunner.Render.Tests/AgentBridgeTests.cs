/*
 * Drives DesktopAgentBridge through its two outputs: a file holding the latest observation, and a
 * writer that answers request lines read from a reader. Frame takes a revision and an encoder, and
 * the encoder receives the cursor after which beats are wanted and returns the observation JSON.
 */
using GameRunner.Render;

namespace GameRunner.Render.Tests;

public class AgentBridgeTests
{
    [Fact]
    public void AFrameIsWrittenOnlyWhenTheRevisionChanges()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("agent").FullName, "observation.json");
        var asked = new List<int>();
        // Records each cursor the bridge asks for and returns a frame carrying the given revision
        // and cursor.
        Func<int, string> Encode(string revision, int cursor) =>
            after => { asked.Add(after); return $$"""{"revision":"{{revision}}","cursor":{{cursor}}}"""; };
        using var bridge = new DesktopAgentBridge(file);

        bridge.Frame("a", Encode("a", 3));
        // Same revision as before, so this encoder is never called and the file keeps "a".
        bridge.Frame("a", Encode("a2", 5));
        Assert.Contains("\"a\"", File.ReadAllText(file));
        bridge.Frame("b", Encode("b", 7));

        Assert.Contains("\"b\"", File.ReadAllText(file));
        // The unchanged frame was never encoded; the next one asks for the beats after the last written.
        Assert.Equal([0, 3], asked);
    }

    [Fact]
    public void EachRequestLineIsAnsweredWithOneObservation()
    {
        var output = new StringWriter();
        // Two request lines, one empty and one reading 4; the reply stream opens with a hello
        // line, so three lines are expected.
        using var bridge = new DesktopAgentBridge(new StringReader("\n4\n"), output);
        var seen = new List<int>();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // The requests are read on their own thread; frames come until both are answered.
        for (var frame = 0; seen.Count < 2 && DateTime.UtcNow < deadline; frame++)
        {
            bridge.Frame("r" + frame, after => { seen.Add(after); return $$"""{"cursor":{{10 + frame}}}"""; });
            Thread.Sleep(5);
        }

        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("""{"type":"hello","protocol":"1"}""", lines[0]);
        Assert.Equal(3, lines.Length);
        Assert.Equal(4, seen[1]);
    }
}
