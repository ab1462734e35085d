namespace TalkyLlm;

public sealed class TalkyLlmException : Exception
{
    public TalkyLlmException(int statusCode, string message, string responseBody) : this(statusCode, message, responseBody,
        ReadError(responseBody))
    { }
    public TalkyLlmException(TalkyError error) : this(0, error.Message, "", error) { }
    /// <summary>
    /// A message parsed from the server's error replaces the message passed in.
    /// </summary>
    private TalkyLlmException(int statusCode, string message, string responseBody, TalkyError? error) : base(error?.Message ?? message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody ?? string.Empty;
        Error = error;
    }

    public int StatusCode { get; }
    public string ResponseBody { get; }
    public TalkyError? Error { get; }
    /// <summary>
    /// Auth, payment, forbidden, too-large and rate-limit statuses need user action, as does any
    /// error the server flags.
    /// </summary>
    public bool RequiresAction => StatusCode is 401 or 402 or 403 or 413 or 429 || (Error?.RequiresAction ?? false);
    /// <summary>
    /// The server's error code, else one named from the HTTP status, e.g. "unauthorized" for 401.
    /// </summary>
    public string Code => Error?.Code ?? StatusCode switch
    {
        400 => "bad_request",
        401 => "unauthorized",
        402 => "payment_required",
        403 => "forbidden",
        404 => "not_found",
        413 => "request_too_large",
        429 => "rate_limited",
        >= 500 => "server_error",
        _ => "error",
    };
    /// <summary>
    /// Timeouts, rate limits and server faults may pass on another model, as may any error the
    /// server marks transient.
    /// </summary>
    public bool Retryable => StatusCode is 408 or 429 or >= 500 || (Error?.Retryable ?? false);
    private static TalkyError? ReadError(string body)
    {
        // The body is read as a generate result only to extract its error. Any parse failure gives
        // null.
        try { return TalkyJson.ReadGenerateResult(body).Error; }
        catch { return null; }
    }
}
