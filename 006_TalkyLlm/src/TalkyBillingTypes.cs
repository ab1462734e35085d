/*
 * Plain value types for the billing and player-session calls: a credit snapshot, portal and player
 * session requests with their results, and an exception for a server that has no billing. They
 * only hold what they are given and check nothing.
 */
namespace TalkyLlm;

/// <summary>A credit balance snapshot; amounts in micro-dollars.</summary>
public sealed class TalkyBillingStatus
{
    public TalkyBillingStatus(long creditMicrosUsd, long reservedMicrosUsd, long availableMicrosUsd, bool sponsored)
    {
        CreditMicrosUsd = creditMicrosUsd;
        ReservedMicrosUsd = reservedMicrosUsd;
        // Available is stored as passed in, not worked out from credit minus reserved.
        AvailableMicrosUsd = availableMicrosUsd;
        Sponsored = sponsored;
    }

    public long CreditMicrosUsd { get; }
    public long ReservedMicrosUsd { get; }
    public long AvailableMicrosUsd { get; }
    public bool Sponsored { get; }
    /// <summary>
    /// Dividing by a decimal keeps micro-dollar amounts exact: 2_500_000 gives 2.5.
    /// </summary>
    public decimal AvailableUsd => AvailableMicrosUsd / 1_000_000m;
}

public sealed class TalkyPortalSessionRequest
{
    /// <summary>
    /// Version is 1 unless the caller sets it.
    /// </summary>
    public int Version { get; set; } = 1;
    public TalkyContext? Context { get; set; }
    public string? Title { get; set; }
    public string? Accent { get; set; }
    public string? DefaultSku { get; set; }
    public string? ReturnUrl { get; set; }
}

public sealed class TalkyPortalSessionResult
{
    public TalkyPortalSessionResult(string status, string? portalUrl, long expiresAt)
    {
        Status = status;
        PortalUrl = portalUrl;
        ExpiresAt = expiresAt;
    }

    public string Status { get; }
    public string? PortalUrl { get; }
    public long ExpiresAt { get; }
}

public sealed class TalkyPlayerSessionRequest
{
    public string Audience { get; set; } = string.Empty;
}

public sealed class TalkyPlayerSessionResult
{
    public TalkyPlayerSessionResult(string status, string assertion, long expiresAt)
    {
        Status = status;
        Assertion = assertion;
        ExpiresAt = expiresAt;
    }

    public string Status { get; }
    public string Assertion { get; }
    public long ExpiresAt { get; }
}

/// <summary>The server offers no billing (404/405/501 on the billing routes).</summary>
public sealed class TalkyBillingUnavailableException : Exception
{
    /// <summary>
    /// The underlying failure is kept as the inner exception.
    /// </summary>
    public TalkyBillingUnavailableException(string message, Exception inner) : base(message, inner) { }
}
