/*
 * Request-side types. TalkyGenerateRequest is what TalkyJson.WriteGenerateRequest serializes,
 * gathering surface, model, prompt and messages, tuning values, speech options, metadata and
 * context. TalkyContext requires a shell id. The nullable settings in TalkyReasoning and
 * TalkyRequestParams stay null until set.
 */
namespace TalkyLlm;

public sealed class TalkyContext
{
    /// <summary>
    /// A null, empty or whitespace id throws ArgumentException, and surrounding whitespace is
    /// trimmed, so " shell " is stored as "shell".
    /// </summary>
    public TalkyContext(string shellId)
    {
        if (string.IsNullOrWhiteSpace(shellId))
        {
            throw new ArgumentException("A shell id is required.", nameof(shellId));
        }

        ShellId = shellId.Trim();
    }

    public string ShellId { get; }
    public string? CartridgeId { get; set; }
    public string? CartridgeVersion { get; set; }
    public string? PublicationId { get; set; }
}

public sealed class TalkyReasoning
{
    public string? Effort { get; set; }
    public int? MaxTokens { get; set; }
}

public sealed class TalkyRequestParams
{
    public int? MaxTokens { get; set; }
    public int? MaxOutputTokens { get; set; }
    public double? Temperature { get; set; }
    public double? TopP { get; set; }
    public int? Seed { get; set; }
    public TalkyResponseFormat? ResponseFormat { get; set; }
    public IList<string> Stop { get; } = new List<string>();
}

public sealed class TalkyGenerateRequest
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Defaults to chat. The client's speech methods overwrite it with speech on this same request
    /// object.
    /// </summary>
    public string Surface { get; set; } = "chat";
    public string? RequestId { get; set; }
    public string? Model { get; set; }
    public string? Assistant { get; set; }
    public string? Prompt { get; set; }
    /// <summary>
    /// Messages, Params, Metadata and Params.Stop are created with the request and are get-only, so
    /// callers add to them rather than replace them.
    /// </summary>
    public IList<TalkyMessage> Messages { get; } = new List<TalkyMessage>();
    public TalkyRequestParams Params { get; } = new();
    // Native speech fields.
    public string? Voice { get; set; }
    public string? Format { get; set; }
    public double? Speed { get; set; }
    public string? Lang { get; set; }
    public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    public string? InputJson { get; set; }
    public TalkyReasoning? Reasoning { get; set; }
    public TalkyContext? Context { get; set; }
}
