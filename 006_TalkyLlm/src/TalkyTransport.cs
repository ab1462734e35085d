namespace TalkyLlm;

/// <summary>Sends one HTTP request and returns the whole reply.</summary>
public interface ITalkyLlmTransport
{
    Task<TalkyLlmTransportResponse> SendAsync(TalkyLlmTransportRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Hands the reply body to the receiver as it arrives. A non-2xx reply is returned, not thrown, with
/// its body and without calling the receiver, so the client can fall back on 404/405.
/// </summary>
public interface ITalkyLlmStreamingTransport
{
    Task<TalkyLlmTransportResponse> StreamAsync(
        TalkyLlmTransportRequest request,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive,
        CancellationToken cancellationToken);
}

public sealed class TalkyLlmTransportRequest
{
    public TalkyLlmTransportRequest(string method, Uri uri, Dictionary<string, string> headers, string body)
    {
        Method = method;
        Uri = uri;
        Headers = headers;
        Body = body ?? string.Empty;
    }

    public string Method { get; }
    public Uri Uri { get; }
    public Dictionary<string, string> Headers { get; }
    public string Body { get; }
}

public sealed class TalkyLlmTransportResponse
{
    public TalkyLlmTransportResponse(int statusCode, string body)
    {
        StatusCode = statusCode;
        Body = body ?? string.Empty;
    }

    public int StatusCode { get; }
    public string Body { get; }
}

/// <summary>
/// The default transport. It has no overall timeout, because long passes may run for minutes;
/// callers bound a call with their cancellation token instead.
/// </summary>
public sealed class HttpClientTalkyLlmTransport : ITalkyLlmTransport, ITalkyLlmStreamingTransport, IDisposable
{
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<TalkyLlmTransportResponse> SendAsync(TalkyLlmTransportRequest request, CancellationToken cancellationToken)
    {
        using var message = Message(request);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new((int)response.StatusCode, body);
    }

    public async Task<TalkyLlmTransportResponse> StreamAsync(
        TalkyLlmTransportRequest request,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive,
        CancellationToken cancellationToken)
    {
        using var message = Message(request);
        // Returns once the headers are in, so the body can be read while the server still writes it.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return new((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[8192];
        for (int read; (read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            await receive(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        return new((int)response.StatusCode, string.Empty);
    }

    public void Dispose() => _http.Dispose();

    private static HttpRequestMessage Message(TalkyLlmTransportRequest request)
    {
        var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Uri);
        // An empty body (the GET calls) is sent without content, and so without its Content-Type.
        if (request.Body.Length > 0)
            message.Content = new StringContent(request.Body);
        foreach (var (name, value) in request.Headers)
        {
            // .NET keeps Content-Type and the other content headers on the content, not the request.
            if (message.Headers.TryAddWithoutValidation(name, value) || message.Content is null)
                continue;
            // Replaces StringContent's own "text/plain; charset=utf-8".
            message.Content.Headers.Remove(name);
            message.Content.Headers.TryAddWithoutValidation(name, value);
        }
        return message;
    }
}
