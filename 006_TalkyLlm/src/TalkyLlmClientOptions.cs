/*
 * Client settings: an absolute base URI, checked when constructed, plus an optional bearer token,
 * an optional transport, and whether the client should dispose that transport.
 */
namespace TalkyLlm;

public sealed class TalkyLlmClientOptions
{
    public TalkyLlmClientOptions(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("A Pellelor service URL is required.", nameof(baseUrl));
        }

        BaseUri = new Uri(baseUrl, UriKind.Absolute);
    }

    public Uri BaseUri { get; set; }

    public string? BearerToken { get; set; }

    public ITalkyLlmTransport? Transport { get; set; }

    public bool DisposeTransport { get; set; } = true;
}
