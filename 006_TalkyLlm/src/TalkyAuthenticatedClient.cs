/*
 * Routes generation, speech, billing and session calls through one lazily created TalkyLlmClient
 * for a server URL and context. Each public method wraps its call in WithClientRetryAsync, which
 * gets the shared client from ClientAsync (built once under a semaphore by CreateClientAsync). On
 * a 401, when this instance manages the player credential itself, it drops the client, clears the
 * stored credential for the server and repeats the call once with a rebuilt client. Generation and
 * synthesis stamp this context onto the caller's request, overwriting any context it carried.
 */
namespace TalkyLlm;

/// <summary>
/// Authenticated gateway-backed model connection for a given server URL and
/// context. It creates <see cref="TalkyLlmClient"/> lazily with a player
/// credential, caches it, and retries exactly once with a fresh credential
/// after an authentication failure.
/// </summary>
/// <remarks>
/// <see cref="Dispose"/> disposes the cached client.
/// </remarks>
public sealed class TalkyAuthenticatedClient : ITalkyStreamingLlm, ITalkyStreamingTts, IDisposable
{
    private readonly string _serverUrl;
    private readonly TalkyContext _context;
    private readonly string? _explicitToken;
    private readonly ITalkyLlmTransport? _transport;
    private readonly bool _ambientAuth;
    /// <summary>
    /// Shared client: null until first use, and null again after a 401 reset or Dispose.
    /// </summary>
    private TalkyLlmClient? _client;
    /// <summary>
    /// Serializes client creation so that concurrent first callers end up with a single client.
    /// </summary>
    private readonly SemaphoreSlim _clientLock = new(1, 1);

    public TalkyAuthenticatedClient(string serverUrl, TalkyContext context, string? explicitToken = null, ITalkyLlmTransport? transport = null, bool ambientAuth = false)
    {
        _serverUrl = serverUrl;
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _explicitToken = explicitToken;
        _transport = transport;
        _ambientAuth = ambientAuth;
    }

    public Task<TalkyGenerateResult> GenerateAsync(TalkyGenerateRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        return WithClientRetryAsync(
            (client, ct) =>
            {
                // Set inside the delegate so the retry after a 401 sends the same context; this
                // changes the caller's request object.
                request.Context = _context;
                return client.GenerateAsync(request, ct);
            },
            cancellationToken);
    }

    public Task<TalkyGenerateResult> GenerateStreamingAsync(TalkyGenerateRequest request, Func<string, CancellationToken, Task> receive, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        return WithClientRetryAsync(
            (client, ct) =>
            {
                request.Context = _context;
                return client.GenerateStreamingAsync(request, receive, ct);
            },
            cancellationToken);
    }

    public Task<TalkyGenerateResult> SynthesizeAsync(TalkyGenerateRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        return WithClientRetryAsync(
            (client, ct) =>
            {
                request.Context = _context;
                return client.SynthesizeAsync(request, ct);
            },
            cancellationToken);
    }

    public Task<TalkyGenerateResult> SynthesizeStreamingAsync(TalkyGenerateRequest request, Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        return WithClientRetryAsync(
            (client, ct) =>
            {
                request.Context = _context;
                return client.SynthesizeStreamingAsync(request, receive, ct);
            },
            cancellationToken);
    }

    /// <summary>Current credit balance for this context; null when billing is unavailable.</summary>
    public Task<TalkyBillingStatus?> GetBillingStatusAsync(CancellationToken cancellationToken = default)
        => WithClientRetryAsync((client, ct) => client.GetBillingStatusAsync(ct), cancellationToken);

    public Task<TalkyPortalSessionResult> CreatePortalSessionAsync(TalkyPortalSessionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        return WithClientRetryAsync(
            (client, ct) =>
            {
                // Unlike generation and synthesis, the portal request keeps a context the caller
                // already set and only fills in a missing one.
                request.Context ??= _context;
                return client.CreatePortalSessionAsync(request, ct);
            },
            cancellationToken);
    }

    public Task<TalkyPlayerSessionResult> CreatePlayerSessionAsync(TalkyPlayerSessionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        // Player-session requests pass through without any context being applied.
        return WithClientRetryAsync(
            (client, ct) => client.CreatePlayerSessionAsync(request, ct),
            cancellationToken);
    }

    public void Dispose()
    {
        DisposeClient();
        _clientLock.Dispose();
    }

    /// <summary>
    /// The retry runs only when there is no explicit token, no ambient auth and no
    /// TALKY_AUTH_PROXY. Any exception from the second attempt, including another 401, propagates
    /// to the caller.
    /// </summary>
    private async Task<T> WithClientRetryAsync<T>(Func<TalkyLlmClient, CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        try
        {
            var client = await ClientAsync(cancellationToken).ConfigureAwait(false);
            return await call(client, cancellationToken).ConfigureAwait(false);
        }
        catch (TalkyLlmException ex)
        when (ex.StatusCode == 401 &&
              string.IsNullOrWhiteSpace(_explicitToken) &&
              !_ambientAuth &&
              !TalkyEnvironment.On("TALKY_AUTH_PROXY"))
        {
            // The consumer intentionally bypasses player bootstrap when routing
            // every request through an auth proxy; a 401 there remains a denial.
            DisposeClient();
            TalkyPlayerAuth.Clear(_serverUrl);
            // Order matters: the old client is disposed and the credential cleared first, so
            // _client is null and ClientAsync builds a new client through CreateClientAsync.
            var client = await ClientAsync(cancellationToken).ConfigureAwait(false);
            return await call(client, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<TalkyLlmClient> ClientAsync(CancellationToken ct)
    {
        // Fast path: once a client exists, no lock is taken.
        if (_client is not null)
            return _client;
        await _clientLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the lock, so a caller that waited while another created the client
            // reuses that client. If creation throws, _client stays null and the next call tries
            // again.
            return _client ??= await CreateClientAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _clientLock.Release();
        }
    }

    private async Task<TalkyLlmClient> CreateClientAsync(CancellationToken ct)
    {
        string? token = null;
        // A token is sought unless ambient auth is on. With TALKY_AUTH_PROXY set, it is sought
        // only when an explicit token was given. Example: proxy on and no explicit token gives a
        // client with no bearer token.
        if (!_ambientAuth && (!TalkyEnvironment.On("TALKY_AUTH_PROXY") || !string.IsNullOrWhiteSpace(_explicitToken)))
        {
            // With an explicit token, a failed LoadOrInstallAsync propagates out through
            // ClientAsync to the calling operation.
            try
            {
                var credentials = await TalkyPlayerAuth
                    .LoadOrInstallAsync(_serverUrl, _context, _explicitToken, _transport, ct)
                    .ConfigureAwait(false);
                token = credentials.PlayerToken;
            }
            catch (Exception) when (string.IsNullOrWhiteSpace(_explicitToken))
            {
                // Without an explicit token a failed install leaves the client unauthenticated.
            }
        }
        // A blank token is never passed as BearerToken. DisposeTransport is true only when no
        // transport was injected, so an injected transport, which every rebuilt client reuses, is
        // not marked for disposal.
        return new TalkyLlmClient(new TalkyLlmClientOptions(_serverUrl)
        {
            BearerToken = string.IsNullOrWhiteSpace(token) ? null : token,
            Transport = _transport,
            DisposeTransport = _transport is null
        });
    }

    /// <summary>
    /// The field is nulled after disposal so the next ClientAsync builds a fresh client.
    /// </summary>
    private void DisposeClient()
    {
        _client?.Dispose();
        _client = null;
    }
}
