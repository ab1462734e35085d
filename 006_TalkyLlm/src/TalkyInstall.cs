/*
 * Request and reply types for the players/install call. The request holds a version that defaults
 * to 1, an optional request id and context, and string metadata. The result is read-only and holds
 * the player id and token and a Created flag.
 */
namespace TalkyLlm;

public sealed class TalkyInstallRequest
{
    public int Version { get; set; } = 1;
    public string? RequestId { get; set; }
    public TalkyContext? Context { get; set; }
    public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
}

public sealed class TalkyInstallResult
{
    public TalkyInstallResult(int version, string requestId, string playerId, string playerToken, bool created)
    {
        Version = version;
        RequestId = requestId;
        PlayerId = playerId;
        PlayerToken = playerToken;
        Created = created;
    }

    public int Version { get; }
    public string RequestId { get; }
    public string PlayerId { get; }
    public string PlayerToken { get; }
    public bool Created { get; }
}
