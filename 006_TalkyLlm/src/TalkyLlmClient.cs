/*
 * Sends JSON calls over an ITalkyLlmTransport to routes resolved against the options' BaseUri, and
 * turns any status outside 200–299 into a TalkyLlmException. Plain calls share SendJsonAsync. The
 * streaming generate and speech methods use StreamAsync when the transport implements
 * ITalkyLlmStreamingTransport, and decode the server-sent events as they arrive. They fall back to
 * one buffered call when the transport cannot stream or the stream route answers 404 or 405.
 * Headers are rebuilt from the options on every call, so a changed BearerToken applies to later
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TalkyLlm;

public sealed class TalkyLlmClient : ITalkyStreamingLlm, ITalkyLlm, ITalkyStreamingTts, ITalkyTts, IDisposable
{
    private readonly TalkyLlmClientOptions _options;
    private readonly ITalkyLlmTransport _transport;
    /// <summary>
    /// Read only by Dispose, and true when the transport was created here or the options ask for
    /// disposal.
    /// </summary>
    private readonly bool _disposeTransport;

    public TalkyLlmClient(TalkyLlmClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A transport created here is disposed with the client, whatever DisposeTransport says,
        // because the next line ORs in the missing-transport case.
        _transport = options.Transport ?? new HttpClientTalkyLlmTransport();
        _disposeTransport = options.Transport is null || options.DisposeTransport;
    }

    /// <summary>
    /// The request is serialized, POSTed to the generate route, and the whole reply body is parsed.
    /// HTTP failures surface from SendJsonAsync as TalkyLlmException.
    /// </summary>
    public async Task<TalkyGenerateResult> GenerateAsync(
        TalkyGenerateRequest request,
        CancellationToken cancellationToken = default)
    {
        var body = TalkyJson.WriteGenerateRequest(request ?? throw new ArgumentNullException(nameof(request)));
        var responseBody = await SendJsonAsync("pellelor/v1/generate", body, cancellationToken).ConfigureAwait(false);
        return TalkyJson.ReadGenerateResult(responseBody);
    }

    /// <summary>
    /// Passes text to receive as delta events arrive and returns the final result carried by the
    /// done event. Each receive call is awaited inside the chunk callback before later events in
    /// that chunk are handled.
    /// </summary>
    public async Task<TalkyGenerateResult> GenerateStreamingAsync(
        TalkyGenerateRequest request,
        Func<string, CancellationToken, Task> receive,
        CancellationToken cancellationToken = default)
    {
        request = request ?? throw new ArgumentNullException(nameof(request));
        receive = receive ?? throw new ArgumentNullException(nameof(receive));
        // Without streaming support there is one buffered call, and its full text is passed to
        // receive once.
        if (_transport is not ITalkyLlmStreamingTransport streaming)
        {
            return await BufferedGenerateAsync(request, receive, cancellationToken).ConfigureAwait(false);
        }

        var body = TalkyJson.WriteGenerateRequest(request);
        var uri = new Uri(EnsureTrailingSlash(_options.BaseUri), "pellelor/v1/generate/stream");
        var headers = Headers();
        // These locals are captured by the callbacks below. The decoder carries partial UTF-8
        // characters and unfinished events from one chunk to the next.
        var generated = false;
        TalkyGenerateResult? result = null;
        var decoder = new SseDecoder();
        var response = await streaming.StreamAsync(
            new TalkyLlmTransportRequest("POST", uri, headers, body),
            async (bytes, ct) =>
            {
                await decoder.PushAsync(bytes, async (name, data) =>
                {
                    // A delta's JSON text property is forwarded, with null becoming an empty
                    // string. Any delta, even an empty one, marks generated so the final text is
                    // not sent a second time.
                    if (name == "delta")
                    {
                        using var json = JsonDocument.Parse(data);
                        generated = true;
                        await receive(json.RootElement.GetProperty("text").GetString() ?? string.Empty, ct)
                            .ConfigureAwait(false);
                    }
                    else if (name == "done")
                    {
                        using var json = JsonDocument.Parse(data);
                        // The done payload wraps the result under result, and its raw JSON goes
                        // through the same reader as the buffered reply. Events with other names,
                        // including the default message, are ignored.
                        result = TalkyJson.ReadGenerateResult(json.RootElement.GetProperty("result").GetRawText());
                    }
                    else if (name == "error")
                    {
                        // An error event is turned into a TalkyLlmException built from its JSON
                        // payload and thrown from inside the callback.
                        throw StreamError(data, "Generation failed.");
                    }
                }).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
        // A 404 or 405 means the stream route is not available, so the same request is sent once
        // to the buffered route.
        if (response.StatusCode is 404 or 405)
        {
            return await BufferedGenerateAsync(request, receive, cancellationToken).ConfigureAwait(false);
        }

        // This throws on a non-2xx status, or with 502 when the stream closed without a done
        // event, so result is non-null after this line.
        EnsureStreamingSuccess(response, result, "Generation stream ended before completion.");
        // If the server sent only a done event, its text is handed over in one piece. For example,
        // no deltas and a final text of "Hi" give a single receive("Hi").
        if (!generated && result!.Text.Length > 0)
        {
            await receive(result.Text, cancellationToken).ConfigureAwait(false);
        }

        return result!;
    }

    /// <summary>
    /// This mutates the caller's request. Surface is forced to speech, and an empty RequestId is
    /// filled with tts- plus TalkySpeech.ContentKey(request), so a reused request object keeps that
    /// id.
    /// </summary>
    public async Task<TalkyGenerateResult> SynthesizeAsync(
        TalkyGenerateRequest request,
        CancellationToken cancellationToken = default)
    {
        request = request ?? throw new ArgumentNullException(nameof(request));
        request.Surface = "speech";
        if (string.IsNullOrEmpty(request.RequestId)) request.RequestId = "tts-" + TalkySpeech.ContentKey(request);
        var body = TalkyJson.WriteGenerateRequest(request);
        var responseBody = await SendJsonAsync("pellelor/v1/tts", body, cancellationToken).ConfigureAwait(false);
        return TalkyJson.ReadGenerateResult(responseBody);
    }

    /// <summary>
    /// Passes each decoded audio chunk to receive and also keeps it, so the returned result holds
    /// the whole audio.
    /// </summary>
    public async Task<TalkyGenerateResult> SynthesizeStreamingAsync(
        TalkyGenerateRequest request, Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive,
        CancellationToken cancellationToken = default)
    {
        request = request ?? throw new ArgumentNullException(nameof(request));
        receive = receive ?? throw new ArgumentNullException(nameof(receive));
        // The fallback runs before Surface and RequestId are set here, because SynthesizeAsync
        // sets them itself.
        if (_transport is not ITalkyLlmStreamingTransport streaming)
            return await BufferedSpeechAsync(request, receive, cancellationToken).ConfigureAwait(false);
        request.Surface = "speech";
        if (string.IsNullOrEmpty(request.RequestId)) request.RequestId = "tts-" + TalkySpeech.ContentKey(request);
        var body = TalkyJson.WriteGenerateRequest(request);
        var uri = new Uri(EnsureTrailingSlash(_options.BaseUri), "pellelor/v1/tts/stream");
        var headers = Headers();
        var audio = new List<byte[]>();
        TalkyGenerateResult? result = null;
        var decoder = new SseDecoder();
        var response = await streaming.StreamAsync(
            new TalkyLlmTransportRequest("POST", uri, headers, body),
            async (bytes, ct) =>
            {
                await decoder.PushAsync(bytes, async (name, data) =>
                {
                    if (name == "audio")
                    {
                        using var json = JsonDocument.Parse(data);
                        // Each audio event carries base64 audio. A null string decodes to an empty
                        // chunk, which is still recorded and passed to receive.
                        var chunk = Convert.FromBase64String(json.RootElement.GetProperty("audio").GetString() ?? string.Empty);
                        audio.Add(chunk);
                        await receive(chunk, ct).ConfigureAwait(false);
                    }
                    else if (name == "done")
                    {
                        using var json = JsonDocument.Parse(data);
                        result = TalkyJson.ReadGenerateResult(json.RootElement.GetProperty("result").GetRawText());
                    }
                    else if (name == "error")
                    {
                        throw StreamError(data, "Speech stream failed.");
                    }
                }).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is 404 or 405)
            return await BufferedSpeechAsync(request, receive, cancellationToken).ConfigureAwait(false);
        EnsureStreamingSuccess(response, result, "Pellelor speech stream ended before completion.");
        // Chunks are joined in arrival order: chunks of 3 and 5 bytes give one 8-byte array.
        var bytes = Join(audio);
        // The done result is rebuilt with the joined audio as base64 in place of its own audio
        // field. Its Format falls back to the request's Format when null.
        return new TalkyGenerateResult(result!.Id, result.RequestId, result.Status, result.Surface, result.Model,
            result.Text, result.Usage, result.Error, Convert.ToBase64String(bytes), result.Format ?? request.Format);
    }

    /// <summary>
    /// GET calls also go through SendJsonAsync, with an empty body and the same JSON Content-Type
    /// header.
    /// </summary>
    public async Task<IReadOnlyList<TalkyModelInfo>> GetModelsAsync(CancellationToken cancellationToken = default)
    {
        var body = await SendJsonAsync("pellelor/v1/models", string.Empty, cancellationToken, "GET").ConfigureAwait(false);
        return TalkyJson.ReadModels(body);
    }

    public async Task<TalkyBillingStatus> GetBillingStatusAsync(CancellationToken cancellationToken = default)
    {
        var body = await SendJsonAsync("billing/status", string.Empty, cancellationToken, "GET").ConfigureAwait(false);
        return TalkyJson.ReadBillingStatus(body);
    }

    public async Task<TalkyPortalSessionResult> CreatePortalSessionAsync(
        TalkyPortalSessionRequest request, CancellationToken cancellationToken = default)
    {
        var body = TalkyJson.WritePortalSessionRequest(request ?? throw new ArgumentNullException(nameof(request)));
        var response = await SendJsonAsync("portal/session", body, cancellationToken).ConfigureAwait(false);
        return TalkyJson.ReadPortalSessionResult(response);
    }

    public async Task<TalkyPlayerSessionResult> CreatePlayerSessionAsync(
        TalkyPlayerSessionRequest request, CancellationToken cancellationToken = default)
    {
        var body = TalkyJson.WritePlayerSessionRequest(request ?? throw new ArgumentNullException(nameof(request)));
        var response = await SendJsonAsync("players/session", body, cancellationToken).ConfigureAwait(false);
        return TalkyJson.ReadPlayerSessionResult(response);
    }

    public async Task<TalkyInstallResult> InstallAsync(TalkyInstallRequest request, CancellationToken cancellationToken = default)
    {
        var body = TalkyJson.WriteInstallRequest(request ?? throw new ArgumentNullException(nameof(request)));
        var response = await SendJsonAsync("players/install", body, cancellationToken).ConfigureAwait(false);
        return TalkyJson.ReadInstallResult(response);
    }

    /// <summary>
    /// The transport is disposed only when it is owned and implements IDisposable. Each Dispose
    /// call on the client passes through to it again.
    /// </summary>
    public void Dispose()
    {
        if (_disposeTransport && _transport is IDisposable disposable) disposable.Dispose();
    }

    /// <summary>
    /// Every non-streaming call takes this path. The URI is resolved, the request is sent with
    /// fresh headers, and any status outside 200–299 throws with the status code and raw body
    /// attached.
    /// </summary>
    private async Task<string> SendJsonAsync(
        string relativePath, string body, CancellationToken cancellationToken, string method = "POST")
    {
        var uri = new Uri(EnsureTrailingSlash(_options.BaseUri), relativePath);
        var headers = Headers();
        var response = await _transport.SendAsync(
            new TalkyLlmTransportRequest(method, uri, headers, body),
            cancellationToken).ConfigureAwait(false);

        if (response.StatusCode is < 200 or >= 300)
            throw new TalkyLlmException(
                response.StatusCode,
                $"Pellelor service returned HTTP {response.StatusCode}.",
                response.Body);

        return response.Body;
    }

    /// <summary>
    /// Relative resolution replaces the base's last path segment unless it ends in a slash. A base
    /// path /api joined with billing/status gives /billing/status, while /api/ gives
    /// /api/billing/status.
    /// </summary>
    private static Uri EnsureTrailingSlash(Uri uri)
    {
        var value = uri.ToString();
        return value.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(value + "/");
    }

    /// <summary>
    /// Makes one SynthesizeAsync call and hands its audio to receive once, skipping receive when
    /// there is no audio.
    /// </summary>
    private async Task<TalkyGenerateResult> BufferedSpeechAsync(
        TalkyGenerateRequest request, Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive,
        CancellationToken cancellationToken)
    {
        var result = await SynthesizeAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.AudioBytes.Length > 0) await receive(result.AudioBytes, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Makes one GenerateAsync call and passes its text to receive once, skipping receive when the
    /// text is empty.
    /// </summary>
    private async Task<TalkyGenerateResult> BufferedGenerateAsync(
        TalkyGenerateRequest request, Func<string, CancellationToken, Task> receive, CancellationToken cancellationToken)
    {
        var result = await GenerateAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Text.Length > 0) await receive(result.Text, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// A new dictionary is built per call. Authorization is added only when BearerToken has
    /// non-whitespace text.
    /// </summary>
    private Dictionary<string, string> Headers()
    {
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = "application/json"
        };
        if (!string.IsNullOrWhiteSpace(_options.BearerToken))
        {
            headers["Authorization"] = "Bearer " + _options.BearerToken;
        }

        return headers;
    }

    /// <summary>
    /// Incremental server-sent-events parser. The UTF-8 Decoder keeps bytes of a character split
    /// across chunks, and _text keeps any event not yet ended by a blank line.
    /// </summary>
    private sealed class SseDecoder
    {
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private string _text = string.Empty;
        public async Task PushAsync(ReadOnlyMemory<byte> bytes, Func<string, string, Task> receive)
        {
            var array = bytes.ToArray();
            var chars = new char[_decoder.GetCharCount(array, 0, array.Length, false)];
            _decoder.GetChars(array, 0, array.Length, chars, 0, false);
            // Replacing on the joined text also catches a CRLF split across two chunks. For
            // example, a trailing "\r\n\r" becomes "\n\r", and the next "\n" then makes "\n\n".
            _text = (_text + new string(chars)).Replace("\r\n", "\n");
            // Each blank line ends one event. The loop drains every complete event in the buffer
            // and leaves the remainder for the next push.
            for (int split; (split = _text.IndexOf("\n\n", StringComparison.Ordinal)) >= 0;)
            {
                var block = _text[..split]; _text = _text[(split + 2)..];
                // An event with no event line keeps the name message. Several data lines are
                // joined with newlines. TrimStart removes all leading whitespace after the colon,
                // and other fields such as id are dropped.
                var name = "message"; var data = new StringBuilder();
                foreach (var line in block.Split('\n'))
                {
                    if (line.StartsWith("event:", StringComparison.Ordinal)) name = line[6..].TrimStart();
                    else if (line.StartsWith("data:", StringComparison.Ordinal)) { if (data.Length > 0) data.Append('\n'); data.Append(line[5..].TrimStart()); }
                }
                // Each handler is awaited before the next event is parsed, so events are handled
                // strictly in order.
                await receive(name, data.ToString()).ConfigureAwait(false);
            }
        }
    }
    private static byte[] Join(IReadOnlyList<byte[]> chunks)
    {
        var total = chunks.Sum(c => c.Length); var data = new byte[total]; var offset = 0;
        foreach (var chunk in chunks) { Buffer.BlockCopy(chunk, 0, data, offset, chunk.Length); offset += chunk.Length; }
        return data;
    }
    /// <summary>
    /// The status is checked first, so a non-2xx reply reports its HTTP status even if a done event
    /// arrived.
    /// </summary>
    private static void EnsureStreamingSuccess(TalkyLlmTransportResponse response, TalkyGenerateResult? result, string incomplete)
    {
        if (response.StatusCode is < 200 or >= 300)
            throw new TalkyLlmException(response.StatusCode, $"Pellelor service returned HTTP {response.StatusCode}.", response.Body);
        if (result is null) throw new TalkyLlmException(502, incomplete, string.Empty);
    }
    /// <summary>
    /// Reads the error object from the event data. The status defaults to 502 and the message to
    /// the fallback when they are absent, and the raw event data becomes the exception's body.
    /// </summary>
    private static TalkyLlmException StreamError(string data, string fallback)
    {
        using var json = JsonDocument.Parse(data);
        var root = json.RootElement; var error = root.GetProperty("error");
        return new TalkyLlmException(root.TryGetProperty("status", out var status) ? status.GetInt32() : 502,
            error.TryGetProperty("message", out var message) ? message.GetString() ?? fallback : fallback, data);
    }
}
