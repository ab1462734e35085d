/*
 * Connects the game runner to its surroundings. LoopbackServer accepts loopback TCP connections,
 * parses only the request line, and passes GET targets under a random path prefix to a reply
 * callback. PortalReturn builds on it, counting hits on the bare prefix in a counter the game
 * polls through Consume. MacComposition reads in-progress input-method text through the
 * Objective-C runtime. PosterRenderer builds a session offline, optionally settles a cue, and
 * writes one frame as a PNG. SourceUtils unpacks, hashes, recompiles and opens a cartridge's
 * .drama sources, and StbDecode turns image streams into RGBA pixels.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GameRunner.Render;

/// <summary>
/// A loopback HTTP surface for browser and payment callback traffic. Only GET requests
/// under a random path prefix reach the reply callback; everything else gets a 404.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Called with the request target after the random prefix is stripped, and with the server's
    /// stop token; the response it returns is written back as is.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<LoopbackResponse>> _reply;
    private readonly TcpListener _listener;
    private readonly string _path;
    /// <summary>
    /// Cancelled by Dispose; its token ends the accept loop and is passed to every read, write and
    /// reply, so in-flight clients unwind too.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    /// <summary>
    /// Unfinished Serve tasks keyed by connection id, so Dispose can wait for them; each entry
    /// removes itself through Retire.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> _clients = new();
    private int _clientSeq;

    public LoopbackServer(Func<string, CancellationToken, Task<LoopbackResponse>> reply,
        int backlog = 16, string path = "/")
    {
        _reply = reply;
        // With path "/" the prefix is "/" plus 48 lowercase hex characters (24 random bytes) plus
        // "/"; a target must begin with this exact prefix to reach _reply.
        _path = path + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant() + "/";
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once Start
        // has run.
        _listener = new(IPAddress.Loopback, 0);
        _listener.Start(backlog);
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Url = $"http://127.0.0.1:{port}{_path}";
        // The accept loop starts inside the constructor, so the server is listening as soon as Url
        // is available; Dispose waits on this task.
        _run = Run();
    }

    public string Url { get; }

    private async Task Run()
    {
        // Cancellation, disposal and socket errors are swallowed and the stop flag rechecked, so
        // one failed accept does not end the loop, while Dispose does.
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                TcpClient tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
                int id = Interlocked.Increment(ref _clientSeq);
                // Serve is not awaited, so a slow client never blocks further accepts. It is
                // stored before Retire is called, so that if the task has already finished,
                // Retire's removal still runs after the add.
                Task task = Serve(tcp);
                _clients[id] = task;
                _ = Retire(id, task);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Waits for one client task, discards its exception, then removes it, so _clients holds only
    /// unfinished work.
    /// </summary>
    private async Task Retire(int id, Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch { }   // the client went away; nothing to surface
        _clients.TryRemove(id, out _);
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                // Null when the peer closes before sending a CRLF or the line exceeds 8192 bytes;
                // both cases lead to a 404.
                string? request = await RequestLine(stream, _stop.Token);
                // "GET /p/x HTTP/1.1" splits into method, target and version; a missing or shorter
                // line gives fewer than three parts.
                string[] parts = request?.Split(' ', 3) ?? [];
                // With prefix "/p/ab/", the target "/p/ab/" passes "" to _reply and "/p/ab/x?y"
                // passes "x?y". The comparison is ordinal, so a prefix differing only in case gets
                // the 404.
                LoopbackResponse response = parts.Length == 3 && parts[0] == "GET" && parts[1].StartsWith(_path, StringComparison.Ordinal)
                    ? await _reply(parts[1][_path.Length..], _stop.Token)
                    : LoopbackResponse.Text(404, "Not Found", "Not found");
                // Exactly one response is written, and the using then closes the socket, matching
                // the Connection: close header.
                await Write(stream, response, _stop.Token);
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (SocketException) { }   // the peer dropped the connection mid-serve
        }
    }

    /// Read the request line only. The buffer caps its length and the rest of the
    /// request is ignored.
    private static async Task<string?> RequestLine(NetworkStream stream, CancellationToken stop)
    {
        byte[] buffer = new byte[8192];
        int count = 0;
        while (count < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(count), stop);
            if (read == 0) return null;
            count += read;
            // The whole buffered span is searched again after each read, so a CRLF split across
            // two reads is still found.
            int end = buffer.AsSpan(0, count).IndexOf("\r\n"u8);
            // The returned line excludes the CRLF, and ASCII decoding turns any non-ASCII byte
            // into '?'.
            if (end >= 0) return Encoding.ASCII.GetString(buffer, 0, end);
        }
        return null;
    }

    private static async Task Write(NetworkStream stream, LoopbackResponse response, CancellationToken stop)
    {
        // Content-Length counts UTF-8 bytes rather than characters, so a body of "é" declares a
        // length of 2.
        byte[] body = Encoding.UTF8.GetBytes(response.Body);
        // An empty content type leaves out the Content-Type header entirely, as
        // LoopbackResponse.Empty produces.
        string type = response.ContentType.Length == 0 ? "" : $"Content-Type: {response.ContentType}\r\n";
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {response.Code} {response.Status}\r\n{type}" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\n" +
            "Content-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\n" +
            "Referrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n" +
            "Connection: close\r\n\r\n");
        await stream.WriteAsync(head, stop);
        if (body.Length > 0) await stream.WriteAsync(body, stop);
    }

    /// <summary>
    /// The order matters: cancel so pending I/O unwinds, stop the listener so the accept fails,
    /// wait for the loop so no new client is added, wait for the clients, and only then dispose the
    /// token source they still use.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        try { _run.GetAwaiter().GetResult(); } catch { }
        try { Task.WhenAll(_clients.Values).GetAwaiter().GetResult(); } catch { }
        _stop.Dispose();
    }
}

/// <summary>
/// Reads the marked (still composing) text of a Cocoa window's content view through
/// the Objective-C runtime.
/// </summary>
internal sealed class MacComposition
{
    /// <summary>
    /// Resolved once when the object is built: the content view, the handle of its markedText
    /// instance variable, and two selectors.
    /// </summary>
    private readonly nint _view;
    private readonly nint _marked;
    private readonly nint _string;
    private readonly nint _utf8;

    private MacComposition(nint window)
    {
        _view = Send(window, Sel("contentView"));
        // Looked up by name on the view's runtime class; it is 0 when that class has no such
        // variable, and Create then returns null.
        _marked = ClassGetInstanceVariable(ObjectGetClass(_view), "markedText");
        _string = Sel("string");
        _utf8 = Sel("UTF8String");
    }

    /// <summary>
    /// Each read of Active calls Text again, so checking Active and then reading Text makes two
    /// full native round trips.
    /// </summary>
    public bool Active => Text.Length > 0;

    public string Text
    {
        get
        {
            // The markedText object is sent "string" and that result is sent "UTF8String". A nil
            // object anywhere along the chain yields nil in Objective-C, so an empty field
            // produces 0 here and "" below.
            nint value = Send(Send(ObjectGetIvar(_view, _marked), _string), _utf8);
            return value == 0 ? "" : Marshal.PtrToStringUTF8(value) ?? "";
        }
    }

    public static MacComposition? Create(Silk.NET.Windowing.IWindow window)
    {
        nint native;
        // The assignment inside the condition runs only on macOS, because the || short-circuits; a
        // window without a Cocoa handle gives null.
        if (!OperatingSystem.IsMacOS() || (native = window.Native?.Cocoa ?? 0) == 0) return null;
        var value = new MacComposition(native);
        return value._view == 0 || value._marked == 0 ? null : value;
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "sel_registerName", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Sel([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Declared with two pointers in and one out, so it fits only selectors that take no arguments
    /// and return an object or a pointer.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Send(nint target, nint selector);

    [DllImport(ObjC, EntryPoint = "object_getClass", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ObjectGetClass(nint value);

    [DllImport(ObjC, EntryPoint = "class_getInstanceVariable", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ClassGetInstanceVariable(
        nint type, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC, EntryPoint = "object_getIvar", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ObjectGetIvar(nint value, nint variable);
}

/// <summary>
/// The one valid payment-return target accepted from the platform side. Methods
/// beyond GET and targets outside the single random path receive the same 404.
/// </summary>
internal sealed class PortalReturn : IDisposable
{
    private readonly LoopbackServer _server;
    /// <summary>
    /// Number of matched returns; incremented with Interlocked on server client tasks and read with
    /// Volatile by Consume on the caller's thread.
    /// </summary>
    private int _seq;

    private PortalReturn()
    {
        // The server adds its random segment after this path, so Url already holds the full
        // unguessable prefix.
        _server = new LoopbackServer(Reply, backlog: 4, path: "/pellelor/billing/return/");
        Url = _server.Url;
    }

    /// The exact URL a payment return must load.
    public string Url { get; }

    /// Start the listener; <c>null</c> when it could not be opened, in which case
    /// the return is simply not heard.
    public static PortalReturn? Start()
    {
        // Any exception while opening the listener gives null rather than propagating.
        try { return new PortalReturn(); }
        catch { return null; }
    }

    /// Whether a return arrived since <paramref name="seq"/>, advancing it.
    public bool Consume(ref int seq)
    {
        // The caller keeps its own counter. After two returns, with seq at 0, the first call sets
        // seq to 2 and returns true, and the next returns false; several returns between calls
        // collapse into one true.
        int current = Volatile.Read(in _seq);
        if (current == seq) return false;
        seq = current;
        return true;
    }

    private Task<LoopbackResponse> Reply(string target, CancellationToken _)
    {
        // Only the bare prefix counts: once the prefix is stripped, any extra segment or a query
        // such as "?x=1" leaves a non-empty target and gets a 404.
        bool matched = target.Length == 0;
        if (matched) Interlocked.Increment(ref _seq);
        string body = matched ? "Returned to game. You can close this tab." : "Not found";
        return Task.FromResult(LoopbackResponse.Text(matched ? 200 : 404, matched ? "OK" : "Not Found", body));
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// Renders one frame without a player, from a freshly loaded manifest and a seeded session, and
/// saves it as a PNG.
/// </summary>
internal static class PosterRenderer
{
    /// Upper bound, in ticks, on waiting for a cue to settle.
    private const int CueTicks = 3600;

    /// One tick at 60 ticks per second.
    private const float Step = 1f / 60;

    /// Render one static still from the declared opening, or from a cue during its
    /// settled hold.
    public static void Render(Bundle bundle, string path, ViewportSize viewport, long seed,
        string cue = "", double at = 0, RenderStyle? style = null)
    {
        GameManifest manifest = CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets);
        // Restyling happens before lighting and the Gpu are set up, so both see the new style.
        if (style is not null) manifest.Restyle(style);
        Lighting.Configure(manifest.Environment);

        // A poster still never interprets actions, so the services stay offline.
        using var ai = TalkyLlm.TalkyGameServices.Offline(GameTalky.Options(manifest, ShellConfig.Default.Id, null, null));
        PlaySession session = PlaySession.Build(manifest, ai, seed: seed);
        var ui = new GameUi();
        int sceneScale = manifest.Render.SceneScale(viewport.H, 1);
        using var gpu = new Gpu(viewport.W, viewport.H, sceneScale, 4, null)
        {
            Style = manifest.Render.Style
        };
        using var tree = new StageTreeView(gpu, session.Stage, manifest.Stage, manifest.Imported.Open,
            StbDecode.Image, ui, null);
        if (cue.Length > 0)
        {
            if (!manifest.Cues.ContainsKey(cue)) throw new InvalidOperationException($"no cue '{cue}' in {manifest.Cartridge.Id}");
            // A cue is a state the player reaches by acting. Express it as that state
            // rather than guessing the action, so a still shows what the player sees.
            session.Loop.PrimeCue(cue);
            // With at set, it runs a fixed round(at × 60) ticks, so at = 1.5 gives 90. Otherwise
            // it caps the wait at 3600 ticks and leaves early once the loop stops directing and no
            // cue is pending.
            int budget = at > 0 ? (int)Math.Round(at * 60) : CueTicks;
            for (int tick = 0; tick < budget; tick++)
            {
                if (at <= 0 && !session.Loop.Directing && session.World.PendingCue.Length == 0) break;
                session.Loop.Tick(Step, null);
                tree.Tick(Step);
            }
        }
        // Advances only the tree view, not the session, for 30 more ticks before capture, whether
        // or not a cue ran.
        for (int tick = 0; tick < 30; tick++) tree.Tick(Step);

        double aspect = (double)viewport.W / viewport.H;
        Camera.Rig camera = Camera.Resolve(session.World, session.World.Player,
            session.World.Turn, aspect, tree.Point);
        tree.RenderSurfaces(camera, gpu.SceneW, gpu.SceneH);
        Atmosphere atmosphere = Atmosphere.Resolve(manifest.Environment, session.World.Environment);
        gpu.BeginFrame(in atmosphere);
        tree.Draw(camera, gpu.W, gpu.H, session.World.Time, session.World.Turn, true);
        gpu.EndScene();
        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using Stream output = File.Create(path);
        new StbImageWriteSharp.ImageWriter()
            .WritePng(gpu.ReadFrame(), gpu.W, gpu.H, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output);
    }
}

/// Source files for a loaded cartridge.
internal static class SourceUtils
{
    /// <summary>
    /// Resolves to the data directory, then the slugged cartridge id, then "source".
    /// </summary>
    public static string Dir(string id) =>
        System.IO.Path.Combine(TalkyLlm.TalkyEnvironment.DataDir(), World.Ids.Slug(id, "game"), "source");

    /// Unpacked sources when present, else the bundle's .drama sources copied out once.
    public static System.Collections.Generic.IReadOnlyList<Drama.DramaSource> Ensure(Bundle bundle, string dir)
    {
        // Sources already unpacked win, so edits made in the folder are never overwritten by the
        // bundle's copy.
        System.Collections.Generic.IReadOnlyList<Drama.DramaSource> have = Read(dir);
        if (have.Count > 0) return have;
        System.IO.Directory.CreateDirectory(dir);
        foreach (Drama.DramaSource file in bundle.Sources)
        {
            string name = System.IO.Path.GetFileName(file.Source);
            if (name.EndsWith(".drama", System.StringComparison.OrdinalIgnoreCase))
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, name), file.Text);
        }
        // Reads back from disk, so the result holds exactly what was written.
        return Read(dir);
    }

    public static System.Collections.Generic.IReadOnlyList<Drama.DramaSource> Read(string dir) =>
        System.IO.Directory.Exists(dir)
            ? FileBundles.ReadDirectory(dir)
            : System.Array.Empty<Drama.DramaSource>();

    /// Recompile <paramref name="sources"/> against <paramref name="bundle"/>, carrying its art across.
    public static (Bundle? bundle, string error) Compile(Bundle bundle,
        System.Collections.Generic.IReadOnlyList<Drama.DramaSource> sources)
    {
        if (sources.Count == 0) return (null, "Source folder contains no .drama files.");
        Drama.DramaCartridge cartridge = Drama.DramaCompiler.CompileCartridge(sources, bundle.Name);
        // Only the first problem is reported, even when compilation finds several.
        if (!cartridge.Succeeded) return (null, cartridge.Problems[0].ToString());
        return (new Bundle(bundle.Name, "Modified", cartridge.Canonical(), sources, bundle.Assets), "");
    }

    /// An order-independent identity of a source set, for noticing an edit.
    public static string Signature(System.Collections.Generic.IReadOnlyList<Drama.DramaSource> sources)
    {
        // Files are sorted by Source with ordinal comparison, so the input order does not matter.
        // A zero byte after each name and each text keeps "ab"+"c" distinct from "a"+"bc". The
        // result is 64 uppercase hex characters.
        using var hash = System.Security.Cryptography.IncrementalHash
            .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        foreach (Drama.DramaSource file in System.Linq.Enumerable.OrderBy(sources,
            x => x.Source, System.StringComparer.Ordinal))
        {
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(file.Source));
            hash.AppendData(new byte[] { 0 });
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(file.Text));
            hash.AppendData(new byte[] { 0 });
        }
        return System.Convert.ToHexString(hash.GetHashAndReset());
    }

    public static void Open(System.Collections.Generic.IReadOnlyList<Drama.DramaSource> sources, string dir)
    {
        // Paths are built from the bare file name in dir, matching how Ensure writes them.
        System.Collections.Generic.List<string> files = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(sources, x => System.IO.Path.Combine(dir, System.IO.Path.GetFileName(x.Source))));
        if (files.Count == 0) throw new System.InvalidOperationException("Source folder contains no .drama files.");
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // On macOS a single "open -t" call opens every file in the default text editor;
            // Windows starts one Notepad per file, and other systems call xdg-open per file.
            Start("open", new[] { "-t" }.Concat(files));
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            foreach (string file in files) Start("notepad.exe", new[] { file });
        }
        else
        {
            foreach (string file in files) Start("xdg-open", new[] { file });
        }
    }

    private static void Start(string file, System.Collections.Generic.IEnumerable<string> args)
    {
        // Without the shell and with ArgumentList, each path reaches the program as one argument,
        // spaces included. The process handle is disposed right away while the editor keeps
        // running.
        var info = new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = false };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(info)
            ?? throw new System.InvalidOperationException("Could not open system editor.");
    }
}

/// Decodes images to RGBA pixels through StbImageSharp.
internal static class StbDecode
{
    public static (byte[] data, int w, int h)? Image(System.IO.Stream stream)
    {
        // Four channels are forced whatever the source format, so a 2×3 image returns 24 bytes.
        var result = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return (result.Data, result.Width, result.Height);
    }
}
