// Stand-in for the game's LLM server, "Pellelor": the remote service 006_TalkyLlm talks to
// (routes pellelor/v1/generate[/stream], pellelor/v1/tts[/stream], pellelor/v1/models,
// billing/status, portal/session, players/install, players/session). The real server cannot be
// had here. This one listens on 127.0.0.1 only and answers from each request: chat replies are a
// "Dialog: " line made from the last user line, as the offline echo answers (numbered sense
// questions and decision options get the `N: answer` and `Thought:`/`Actions:` lines they ask for,
// read off the scene's last line); a JSON-schema request
// gets an object filling the schema's fields; speech is audio whose length follows the text. It
// uses no model and charges nothing. Billing always reads unpaid (no credit, not sponsored), and
// its portal sells nothing. Only a test's own call changes its behaviour (CreditRequired, TakeDown).
// Run: dotnet run --project stubs/Pellelor -- 8787, then TALKY_LLM_SERVER_URL=http://127.0.0.1:8787/
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellelor;

/// <summary>One request the stand-in answered: its route, the model asked for, the bearer token.</summary>
public sealed record PellelorCall(string Route, string? Model, string? Token);

public sealed class PellelorServer : IDisposable
{
    private const int PcmRate = 24000;
    private static readonly Dictionary<string, string> Routes = new(StringComparer.Ordinal)
    {
        ["pellelor/v1/generate"] = "POST", ["pellelor/v1/generate/stream"] = "POST", ["pellelor/v1/tts"] = "POST",
        ["pellelor/v1/tts/stream"] = "POST", ["pellelor/v1/models"] = "GET", ["billing/status"] = "GET",
        ["portal/session"] = "POST", ["portal"] = "GET", ["players/install"] = "POST", ["players/session"] = "POST",
    };
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _players = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> _portals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SortedSet<string>> _models = new(StringComparer.Ordinal);
    private readonly HashSet<string> _down = new(StringComparer.Ordinal);
    private readonly List<PellelorCall> _calls = new();

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
        using var server = new PellelorServer(port);
        Console.WriteLine($"Pellelor stand-in listening; point the game at it with TALKY_LLM_SERVER_URL={server.Url} (Ctrl+C stops it)");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    public PellelorServer(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string Url { get; }

    /// <summary>Set by a test: generation and speech then need credit, which nobody here has (402).</summary>
    public bool CreditRequired { get; set; }

    /// <summary>Set by a test: the model answers 503 model_unavailable from now on.</summary>
    public void TakeDown(string model)
    {
        lock (_gate) _down.Add(model);
    }

    public IReadOnlyList<PellelorCall> Calls
    {
        get { lock (_gate) return _calls.ToArray(); }
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var route = context.Request.Url!.AbsolutePath.Trim('/');
            var token = context.Request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal)
                ? auth[7..].Trim() : null;
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            JsonObject request;
            try { request = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { await SendAsync(response, 400, Error("invalid_json", "The request body is not JSON.")); return; }
            lock (_gate) _calls.Add(new PellelorCall(route, (string?)request["model"], token));
            if (!Routes.TryGetValue(route, out var method))
                await SendAsync(response, 404, Error("not_found", "No route " + route + "."));
            else if (method != context.Request.HttpMethod)
                await SendAsync(response, 405, Error("method_not_allowed", route + " takes " + method + "."));
            else
                switch (route)
                {
                    case "pellelor/v1/generate": await GenerateAsync(response, request, false); break;
                    case "pellelor/v1/generate/stream": await GenerateAsync(response, request, true); break;
                    case "pellelor/v1/tts": await SpeakAsync(response, request, false); break;
                    case "pellelor/v1/tts/stream": await SpeakAsync(response, request, true); break;
                    case "pellelor/v1/models": await SendAsync(response, 200, Models()); break;
                    case "billing/status": await SendAsync(response, 200, Unpaid()); break;
                    case "portal/session": await SendAsync(response, 200, Portal(request)); break;
                    case "portal": await PortalPageAsync(response, context.Request.QueryString["session"]); break;
                    case "players/install": await SendAsync(response, 200, Install(request)); break;
                    case "players/session": await PlayerSessionAsync(response, request, token); break;
                }
        }
        catch (Exception ex)
        {
            // Mostly a client that went away mid-answer; the answer cannot be changed by now.
            Console.Error.WriteLine("pellelor: " + context.Request.Url?.AbsolutePath + ": " + ex.Message);
        }
        finally
        {
            response.Close();
        }
    }

    private async Task GenerateAsync(HttpListenerResponse response, JsonObject request, bool stream)
    {
        var model = (string?)request["model"];
        var surface = (string?)request["surface"] ?? "chat";
        if (Refusal(model) is { } refusal) { await SendAsync(response, refusal.Status, refusal.Body); return; }
        var line = LastUserLine(request);
        if (line.Length == 0) { await SendAsync(response, 400, Error("empty_input", "No user line to answer.")); return; }
        Seen(model, surface);
        var schema = request["params"]?["response_format"]?["json_schema"]?["schema"];
        var text = schema is not null ? Fill(schema, line)?.ToJsonString() ?? "null" : Reply(line);
        var result = Result(request, model, surface, text, null, null);
        if (!stream) { await SendAsync(response, 200, result); return; }
        // One delta per word, each keeping its leading space, so the joined deltas are the text.
        await StartEventsAsync(response);
        for (int at = 0, next; at < text.Length; at = next)
        {
            next = text.IndexOf(' ', at + 1);
            if (next < 0) next = text.Length;
            await EventAsync(response, "delta", new JsonObject { ["text"] = text[at..next] });
        }
        await EventAsync(response, "done", new JsonObject { ["result"] = result });
    }

    private async Task SpeakAsync(HttpListenerResponse response, JsonObject request, bool stream)
    {
        var model = (string?)request["model"];
        // With no format the client caches the clip as mp3, so mp3 is the default here too.
        var format = (string?)request["format"] ?? "mp3";
        if (Refusal(model) is { } refusal) { await SendAsync(response, refusal.Status, refusal.Body); return; }
        var text = ((string?)request["prompt"] ?? "").Trim();
        if (text.Length == 0) { await SendAsync(response, 400, Error("empty_input", "No text to speak.")); return; }
        var audio = Audio(format, text, (double?)request["speed"] is > 0 and double speed ? speed : 1);
        if (audio is null) { await SendAsync(response, 400, Error("unsupported_format", "Speech comes as pcm, wav or mp3, not " + format + ".")); return; }
        Seen(model, "speech");
        if (!stream) { await SendAsync(response, 200, Result(request, model, "speech", "", Convert.ToBase64String(audio), format)); return; }
        // Half a second of audio per event.
        await StartEventsAsync(response);
        for (var at = 0; at < audio.Length; at += PcmRate)
            await EventAsync(response, "audio", new JsonObject { ["audio"] = Convert.ToBase64String(audio, at, Math.Min(PcmRate, audio.Length - at)) });
        await EventAsync(response, "done", new JsonObject { ["result"] = Result(request, model, "speech", "", null, format) });
    }

    private (int Status, JsonObject Body)? Refusal(string? model)
    {
        if (CreditRequired)
            return (402, Error("payment_required", "This request needs credit; the balance is $0.00."));
        lock (_gate)
            return model is not null && _down.Contains(model) ? (503, Error("model_unavailable", "Model " + model + " is unavailable.")) : null;
    }

    /// <summary>The last user message, or for the completion surface the last user block of the prompt.</summary>
    private static string LastUserLine(JsonObject request)
    {
        if (request["messages"] is JsonArray messages)
            for (var i = messages.Count - 1; i >= 0; i--)
                if ((string?)messages[i]?["role"] == "user")
                    return ((string?)messages[i]?["content"] ?? "").Trim();
        var prompt = (string?)request["prompt"] ?? "";
        var start = prompt.LastIndexOf("user:\n", StringComparison.Ordinal);
        if (start >= 0) prompt = prompt[(start + 6)..];
        var end = prompt.IndexOf("\n\nassistant:", StringComparison.Ordinal);
        return (end >= 0 ? prompt[..end] : prompt).Trim();
    }

    /// <summary>
    /// A chat reply in the form the request asks for: numbered questions get one `N: answer` each,
    /// numbered options get a `Thought:` and the `Actions:` whose words the scene mentions, and
    /// anything else a `Dialog:` line.
    /// </summary>
    private static string Reply(string line)
    {
        var questions = line.IndexOf("\nQuestions:\n", StringComparison.Ordinal);
        if (questions >= 0)
            return string.Join("\n", line[(questions + 12)..].Split('\n').Select(Numbered).OfType<(string N, string Ask)>()
                .Select(q => q.N + ": " + Answer(q.Ask, line[..questions])));
        var options = line.IndexOf("\nOptions:\n", StringComparison.Ordinal);
        if (options < 0) return "Dialog: " + Quoted(line);
        var scene = line[..options];
        var taken = line[(options + 10)..].Split('\n').Select(Numbered).OfType<(string N, string Ask)>()
            .Where(o => Mentions(scene, o.Ask)).Select(o => o.N).ToList();
        return "Thought: " + Quoted(scene) + "\nActions: " + (taken.Count > 0 ? string.Join(", ", taken) : "none");
    }

    private static (string N, string Text)? Numbered(string row)
    {
        var dot = row.IndexOf(". ", StringComparison.Ordinal);
        return dot > 0 && row[..dot].All(char.IsDigit) ? (row[..dot], row[(dot + 2)..]) : null;
    }

    /// <summary>An answer of the form the question names, read off the scene.</summary>
    private static string Answer(string ask, string scene)
    {
        var form = ask.LastIndexOf(" — answer ", StringComparison.Ordinal);
        var question = form < 0 ? ask : ask[..form];
        var how = form < 0 ? "" : ask[(form + 10)..];
        var yes = Mentions(scene, question);
        if (how.StartsWith("yes or no", StringComparison.Ordinal)) return yes ? "yes" : "no";
        if (how.StartsWith("with a number", StringComparison.Ordinal)) return yes ? "1" : "0";
        if (how.StartsWith("in a few words", StringComparison.Ordinal)) return Quoted(scene);
        var choices = how.StartsWith("with one of: ", StringComparison.Ordinal) ? how[13..].Split(", ")
            : how.IndexOf('(') is var open and >= 0 && how.IndexOf(')') > open ? how[(open + 1)..how.IndexOf(')')].Split(", ") : [];
        return choices.FirstOrDefault(c => scene.Contains(c, StringComparison.OrdinalIgnoreCase)) ?? (how.EndsWith("nobody") ? "nobody" : choices.FirstOrDefault() ?? "");
    }

    /// <summary>Whether the scene's last line holds a word of the text: one of four letters or
    /// more that is not a name.</summary>
    private static bool Mentions(string scene, string text)
    {
        var last = scene.TrimEnd().Split('\n')[^1];
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('.', ',', '(', ')', '"'))
            .Any(w => w.Length >= 4 && !char.IsUpper(w[0]) && last.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>As the offline echo: the last quoted part, else the last line, cut at 80 characters.</summary>
    private static string Quoted(string text)
    {
        var end = text.LastIndexOf('"');
        var start = end > 0 ? text.LastIndexOf('"', end - 1) : -1;
        var said = start >= 0 && end - start > 1 ? text[(start + 1)..end] : text.Split('\n')[^1].Trim();
        return said.Length > 80 ? said[..80] + "…" : said;
    }

    /// <summary>A value for the schema: every listed property of an object, enums take their first choice.</summary>
    private static JsonNode? Fill(JsonNode? schema, string line)
    {
        if (schema?["enum"] is JsonArray { Count: > 0 } choices) return choices[0]?.DeepClone();
        var type = schema?["type"] is JsonArray types ? (string?)types[0] : (string?)schema?["type"];
        switch (type)
        {
            case "object":
                var value = new JsonObject();
                if (schema!["properties"] is JsonObject properties)
                    foreach (var (name, property) in properties) value[name] = Fill(property, line);
                if (schema["required"] is JsonArray required)
                    foreach (var name in required.Select(n => (string?)n).OfType<string>().Where(n => !value.ContainsKey(n)))
                        value[name] = line;
                return value;
            case "array":
                var items = new JsonArray();
                for (var i = Math.Max(1, (int?)schema!["minItems"] ?? 1); i > 0; i--) items.Add(Fill(schema["items"], line));
                return items;
            case "integer": return (long)Math.Ceiling((double?)schema!["minimum"] ?? 0);
            case "number": return (double?)schema!["minimum"] ?? 0;
            case "boolean": return false;
            case "null": return null;
            default:
                var max = (int?)schema?["maxLength"] ?? int.MaxValue;
                return line.Length > max ? line[..max] : line;
        }
    }

    /// <summary>
    /// A hum per word, as long as the word (60 ms a letter), then a short pause, divided by the speed:
    /// s16le mono 24 kHz for pcm, the same in a RIFF header for wav. The BCL has no MP3 encoder, so
    /// mp3 is silent MPEG-1 Layer III frames (32 kbps, 44.1 kHz mono) of the same length.
    /// </summary>
    private static byte[]? Audio(string format, string text, double speed)
    {
        var samples = new List<short>();
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var length = (int)(PcmRate * Math.Clamp(word.Length * 0.06, 0.12, 0.6) / speed);
            var pitch = 110 + word.Sum(c => c) % 90;
            for (var i = 0; i < length; i++)
                samples.Add((short)(6000 * Math.Sin(Math.PI * i / length) * Math.Sin(2 * Math.PI * pitch * i / PcmRate)));
            samples.AddRange(new short[(int)(PcmRate * 0.08 / speed)]);
        }
        var pcm = new byte[samples.Count * 2];
        Buffer.BlockCopy(samples.ToArray(), 0, pcm, 0, pcm.Length);
        switch (format)
        {
            case "pcm": return pcm;
            case "wav":
                using (var wav = new MemoryStream())
                using (var writer = new BinaryWriter(wav))
                {
                    writer.Write("RIFF"u8); writer.Write(36 + pcm.Length); writer.Write("WAVEfmt "u8);
                    writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(PcmRate); writer.Write(PcmRate * 2);
                    writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm);
                    writer.Flush();
                    return wav.ToArray();
                }
            case "mp3":
                var frames = (int)Math.Ceiling(samples.Count / (double)PcmRate * 44100 / 1152);
                var mp3 = new byte[frames * 104];
                byte[] header = [0xFF, 0xFB, 0x10, 0xC0];
                for (var f = 0; f < frames; f++) header.CopyTo(mp3, f * 104);
                return mp3;
            default: return null;
        }
    }

    private JsonObject Install(JsonObject request)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        string player;
        lock (_gate)
        {
            player = "player-" + (_players.Count + 1);
            _players[token] = player;
        }
        return new JsonObject
        {
            ["version"] = 1, ["request_id"] = request["request_id"]?.DeepClone(), ["player_id"] = player,
            ["player_token"] = token, ["created"] = true,
        };
    }

    private async Task PlayerSessionAsync(HttpListenerResponse response, JsonObject request, string? token)
    {
        string? player;
        lock (_gate) player = token is null ? null : _players.GetValueOrDefault(token);
        if (player is null) { await SendAsync(response, 401, Error("unauthorized", "Install first: no known player token.")); return; }
        var expires = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
        var claims = new JsonObject { ["player_id"] = player, ["audience"] = (string?)request["audience"], ["expires_at"] = expires };
        await SendAsync(response, 200, new JsonObject
        {
            ["status"] = "created", ["assertion"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToJsonString())),
            ["expires_at"] = expires,
        });
    }

    /// <summary>Nobody here has credit, and nothing can buy it.</summary>
    private static JsonObject Unpaid() => new()
    {
        ["credit_micros_usd"] = 0, ["reserved_micros_usd"] = 0, ["available_micros_usd"] = 0, ["sponsored"] = false,
    };

    private JsonObject Portal(JsonObject request)
    {
        var session = Guid.NewGuid().ToString("N");
        lock (_gate) _portals[session] = (string?)request["return_url"];
        return new JsonObject
        {
            ["status"] = "created", ["portal_url"] = Url + "portal?session=" + session,
            ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds(),
        };
    }

    private async Task PortalPageAsync(HttpListenerResponse response, string? session)
    {
        string? back = null;
        bool known;
        lock (_gate) known = session is not null && _portals.TryGetValue(session, out back);
        if (!known) { await SendAsync(response, 404, Error("not_found", "No such portal session.")); return; }
        var link = back is null ? "" : $"<p><a href=\"{WebUtility.HtmlEncode(back)}\">Back to the game</a></p>";
        var page = Encoding.UTF8.GetBytes("<!doctype html><title>Pellelor stand-in</title>" +
            "<p>This is a local stand-in for the game's server. It sells nothing: no credit can be bought here.</p>" + link);
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = page.Length;
        await response.OutputStream.WriteAsync(page);
    }

    private JsonObject Models()
    {
        var list = new JsonArray();
        lock (_gate)
            foreach (var (id, surfaces) in _models)
                list.Add(new JsonObject
                {
                    ["id"] = id, ["name"] = id, ["enabled"] = !_down.Contains(id),
                    ["surfaces"] = new JsonArray(surfaces.Select(s => (JsonNode?)s).ToArray()), ["reasoning_efforts"] = new JsonArray(),
                });
        return new JsonObject { ["models"] = list };
    }

    /// <summary>The stand-in serves any model; the models route lists those asked for so far.</summary>
    private void Seen(string? model, string surface)
    {
        if (model is null) return;
        lock (_gate)
        {
            if (!_models.TryGetValue(model, out var surfaces)) _models[model] = surfaces = new SortedSet<string>(StringComparer.Ordinal);
            surfaces.Add(surface);
        }
    }

    private static JsonObject Result(JsonObject request, string? model, string surface, string text, string? audio, string? format)
    {
        var input = request["messages"] is JsonArray messages
            ? messages.Sum(m => ((string?)m?["content"] ?? "").Length) : ((string?)request["prompt"] ?? "").Length;
        return new JsonObject
        {
            ["id"] = "gen-" + Guid.NewGuid().ToString("N"), ["request_id"] = request["request_id"]?.DeepClone(),
            ["status"] = "completed", ["surface"] = surface, ["model"] = model, ["text"] = text,
            // About four characters a token; nothing is charged.
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = (input + 3) / 4, ["output_tokens"] = (text.Length + 3) / 4,
                ["total_tokens"] = (input + 3) / 4 + (text.Length + 3) / 4, ["cost_usd"] = 0,
            },
            ["audio"] = audio, ["format"] = format,
        };
    }

    private static JsonObject Error(string code, string message)
        => new() { ["status"] = "failed", ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static async Task SendAsync(HttpListenerResponse response, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private static Task StartEventsAsync(HttpListenerResponse response)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        return response.OutputStream.FlushAsync();
    }

    private static async Task EventAsync(HttpListenerResponse response, string name, JsonObject data)
    {
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"event: {name}\ndata: {data.ToJsonString()}\n\n"));
        await response.OutputStream.FlushAsync();
    }
}
