namespace TalkyLlm;

public enum TalkyMessageRole
{
    System,
    Developer,
    User,
    Assistant,
}

/// <summary>One generate, speech or stream result as the server reports it.</summary>
public sealed class TalkyGenerateResult
{
    public TalkyGenerateResult(string? id, string? requestId, string status, string? surface, string? model, string text,
        TalkyUsage? usage, TalkyError? error, string? audio, string? format)
    {
        Id = id;
        RequestId = requestId;
        Status = status;
        Surface = surface;
        Model = model;
        Text = text ?? string.Empty;
        Usage = usage;
        Error = error;
        Audio = audio;
        Format = format;
    }

    public static TalkyGenerateResult Completed(string? id, string? requestId, string? surface, string? model, string text,
        TalkyUsage? usage, string? audio, string? format)
        => new(id, requestId, "completed", surface, model, text, usage, null, audio, format);

    public string? Id { get; }
    public string? RequestId { get; }
    public string Status { get; }
    public string? Surface { get; }
    public string? Model { get; }
    public string Text { get; }
    public TalkyUsage? Usage { get; }
    public TalkyError? Error { get; }
    /// <summary>Base64 audio of a speech result.</summary>
    public string? Audio { get; }
    public string? Format { get; }

    /// <summary>A result succeeded when it is "completed" and carries no error object.</summary>
    public bool Succeeded => Error is null && string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase);

    public byte[] AudioBytes => string.IsNullOrEmpty(Audio) ? Array.Empty<byte>() : Convert.FromBase64String(Audio);
}

public sealed class TalkyUsage
{
    public TalkyUsage(int? inputTokens, int? outputTokens, int? reasoningTokens, int? cachedTokens, int? totalTokens, double? costUsd)
    {
        InputTokens = inputTokens;
        OutputTokens = outputTokens;
        ReasoningTokens = reasoningTokens;
        CachedTokens = cachedTokens;
        TotalTokens = totalTokens;
        CostUsd = costUsd;
    }

    public int? InputTokens { get; }
    public int? OutputTokens { get; }
    public int? ReasoningTokens { get; }
    public int? CachedTokens { get; }
    public int? TotalTokens { get; }
    public double? CostUsd { get; }
}

/// <summary>
/// A server error. The wire carries only code and message, so both flags follow from the code; the
/// codes are those <see cref="TalkyLlmException.Code"/> names for the HTTP statuses.
/// </summary>
public sealed class TalkyError
{
    public TalkyError(string code, string message)
    {
        Code = code;
        Message = message;
    }

    public string Code { get; }
    public string Message { get; }

    /// <summary>Transient trouble of one model or of the server: another model may answer.</summary>
    public bool Retryable => Code is "rate_limited" or "server_error" or "timeout" or "overloaded" or "model_unavailable";

    /// <summary>The player has to act (sign in, add credit, shorten the request, wait).</summary>
    public bool RequiresAction => Code is "unauthorized" or "payment_required" or "forbidden" or "request_too_large" or "rate_limited";
}

/// <summary>The params.response_format block of a request.</summary>
public sealed class TalkyResponseFormat
{
    private TalkyResponseFormat(string type, string? schemaName, string? schemaJson, bool strict)
    {
        Type = type;
        SchemaName = schemaName;
        SchemaJson = schemaJson;
        Strict = strict;
    }

    public string Type { get; }
    public string? SchemaName { get; }
    public string? SchemaJson { get; }
    public bool Strict { get; }

    /// <summary>
    /// Strict is off unless asked for: strict mode needs every property required, which schemas with
    /// optional fields (the scene beats) do not give.
    /// </summary>
    public static TalkyResponseFormat JsonSchema(string name, string schemaJson, bool strict = false)
        => new("json_schema", name, schemaJson, strict);
}

public sealed class TalkyModelInfo
{
    public TalkyModelInfo(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public string? Name { get; set; }
    public int? MaxInputTokens { get; set; }
    public int? MaxOutputTokens { get; set; }
    public bool Enabled { get; set; } = true;
    public IList<string> Surfaces { get; } = new List<string>();
    public IList<string> ReasoningEfforts { get; } = new List<string>();
}
