using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace GameRunner.Render;

/// <summary>
/// The desktop shell's view of the running game (<c>--agent</c>, <c>--agent-file</c>). Over the
/// shell's pipes (<see cref="DesktopShellProtocol"/>) the bridge first writes a hello line naming
/// the protocol version; then each request line read from the input is answered with one
/// observation line on the output, at the first frame whose revision differs from the last one
/// written: at once when something has changed, else as soon as something does. Over an
/// observation file, each frame whose revision differs from the last one written replaces the
/// file's content with its observation. A request line holding a number asks for the beats after
/// that cursor; any other request, and the file, get the beats since the observation written
/// before.
/// </summary>
public sealed class DesktopAgentBridge : IDisposable
{
    private readonly TextWriter? _output;
    private readonly string? _file;
    private readonly ConcurrentQueue<int?> _requests = new();
    private string? _revision;
    private int _cursor;

    /// <summary>The line protocol: requests on <paramref name="requests"/>, answers on <paramref name="output"/>.</summary>
    public DesktopAgentBridge(TextReader requests, TextWriter output)
    {
        _output = output;
        Write(new JsonObject { ["type"] = "hello", ["protocol"] = DesktopShellProtocol.Version }.ToJsonString());
        // Requests are read off the window thread, which must never wait on the shell; the thread
        // ends with the input, or with the process.
        new Thread(() => Read(requests)) { IsBackground = true, Name = "agent requests" }.Start();
    }

    /// <summary>The observation file, kept holding the latest observation.</summary>
    public DesktopAgentBridge(string file) => _file = Path.GetFullPath(file);

    /// <summary>
    /// Called every frame on the window thread with the frame's revision; <paramref name="encode"/>
    /// builds the observation with the beats after the cursor it is given, and runs only when a
    /// frame is written.
    /// </summary>
    public void Frame(string revision, Func<int, string> encode)
    {
        if (revision == _revision) return;
        int? after = null;
        if (_output is not null && !_requests.TryDequeue(out after)) return;
        var json = encode(after ?? _cursor);
        _revision = revision;
        _cursor = JsonNode.Parse(json)?["cursor"]?.GetValue<int>() ?? _cursor;
        if (_output is not null) Write(json);
        else
        {
            // Written aside and moved over the file, so a reader never sees half an observation.
            var temp = _file + ".tmp";
            File.WriteAllText(temp, json + "\n");
            File.Move(temp, _file!, true);
        }
    }

    public void Dispose() => _output?.Flush();

    private void Write(string line)
    {
        _output!.WriteLine(line);
        _output.Flush();
    }

    private void Read(TextReader requests)
    {
        try
        {
            for (var line = requests.ReadLine(); line is not null; line = requests.ReadLine())
                _requests.Enqueue(int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var after) ? after : null);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The shell closed its end: no more requests come.
        }
    }
}
