/*
 * Implements ITalkyBilling over TalkyAuthenticatedClient for one context. Both operations treat a
 * 404, 405 or 501 status as billing being unavailable: OpenPortalAsync throws
 * TalkyBillingUnavailableException and SnapshotAsync returns null. OpenPortalAsync also accepts
 * only an absolute http or https portal URL, and fails when the opener reports it could not start
 * a browser.
 */
namespace TalkyLlm;

/// <summary>Real <see cref="ITalkyBilling"/> over the authenticated client, bound to one caller context.</summary>
public sealed class TalkyBillingClient : ITalkyBilling, IDisposable
{
    private readonly TalkyAuthenticatedClient _client;
    private readonly ITalkyBrowserOpener _opener;
    private readonly bool _disposeClient;

    /// <summary>
    /// This constructor builds its own client with ambient auth off and owns it, so Dispose
    /// disposes it.
    /// </summary>
    public TalkyBillingClient(string serverUrl, TalkyContext context, string? explicitToken = null, ITalkyBrowserOpener? opener = null, ITalkyLlmTransport? transport = null)
        : this(new TalkyAuthenticatedClient(serverUrl, context, explicitToken, transport, ambientAuth: false), context, opener, disposeClient: true)
    {
    }

    /// <summary>
    /// Here the caller supplies the client, which is disposed only when disposeClient is true;
    /// without an opener, the system browser is used.
    /// </summary>
    internal TalkyBillingClient(TalkyAuthenticatedClient client, TalkyContext context, ITalkyBrowserOpener? opener = null, bool disposeClient = false)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _opener = opener ?? new TalkySystemBrowserOpener();
        _disposeClient = disposeClient;
    }

    public TalkyContext Context { get; }

    public async Task OpenPortalAsync(TalkyPortalSessionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        TalkyPortalSessionResult session;
        try
        {
            // A request without a context falls back to this client's context.
            request.Context ??= Context;
            session = await _client.CreatePortalSessionAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (TalkyLlmException ex) when (BillingUnsupported(ex))
        {
            throw new TalkyBillingUnavailableException("This Pellelor service does not provide billing.", ex);
        }
        // Rejects a blank URL, a relative URL, or any scheme other than http or https (such as
        // file:) before anything is launched.
        if (string.IsNullOrWhiteSpace(session.PortalUrl) ||
            !Uri.TryCreate(session.PortalUrl, UriKind.Absolute, out var portalUri) ||
            (portalUri.Scheme != Uri.UriSchemeHttps && portalUri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("Portal session did not include a safe web URL.");
        }
        if (!_opener.Open(portalUri))
            throw new InvalidOperationException("Portal URL could not be opened.");
    }

    public async Task<TalkyBillingStatus?> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _client.GetBillingStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TalkyLlmException ex) when (BillingUnsupported(ex))
        {
            // A server with billing off/absent is a normal state: the host simply renders no billing UI.
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposeClient)
            _client.Dispose();
    }

    /// <summary>
    /// Any other status, such as 401 or 500, propagates unchanged.
    /// </summary>
    private static bool BillingUnsupported(TalkyLlmException ex)
        => ex.StatusCode is 404 or 405 or 501;
}
