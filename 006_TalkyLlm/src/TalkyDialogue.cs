/*
 * Turns a chat history into one reply by trying each model of a routing list in order.
 * TalkyDialogueOptions holds the per-call settings. TalkyDialogue builds a fresh request for each
 * candidate and calls the model plainly or with streaming. It classifies each failure as terminal
 * or as a reason to move to the next candidate, and wraps it in a TalkyDialogueException carrying
 * a code. TalkyEchoDialogue answers without any model by echoing the last user message.
 */
namespace TalkyLlm;

/// <summary>Per-call knobs layered onto a client's request.</summary>
public sealed class TalkyDialogueOptions
{
    /// <summary>
    /// "completion" (in any case) makes Request flatten the messages into a single prompt.
    /// </summary>
    public string? Surface { get; set; } = "chat";
    public string? Assistant { get; set; }
    /// <summary>The routing list: tried in order, move on only when retryable.</summary>
    public IList<string> Models { get; } = new List<string>();
    public double? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public int? MaxOutputTokens { get; set; }
    public TalkyReasoning? Reasoning { get; set; }
    public TalkyResponseFormat? ResponseFormat { get; set; }
    /// <summary>Also retry a candidate that refused: off by default.</summary>
    public bool FallThroughRefusals { get; set; }
    /// <summary>
    /// Copied into every request by key, overwriting request metadata with the same key.
    /// </summary>
    public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
}

/// <summary>
/// <see cref="ITalkyDialogue"/> over a gateway model, walking the routing list in order.
/// Configuration-error codes (empty_input, request_too_large, invalid_json) are
/// non-retryable; blocked/refused fall through to the next routing model only when allowed.
/// </summary>
public sealed class TalkyDialogue : ITalkyStreamingDialogue
{
    private readonly ITalkyLlm _llm;
    private readonly TalkyDialogueOptions _options;

    public TalkyDialogue(ITalkyLlm llm, TalkyDialogueOptions options)
    {
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<string> RespondAsync(IReadOnlyList<TalkyMessage> messages, CancellationToken cancellationToken = default)
        => await RespondAsync(messages, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A null update is rejected here because the shared RespondAsync reads null as the
    /// non-streaming mode.
    /// </summary>
    public async Task<string> RespondStreamingAsync(IReadOnlyList<TalkyMessage> messages, Func<string, CancellationToken, Task> update, CancellationToken cancellationToken = default)
        => await RespondAsync(messages, update ?? throw new ArgumentNullException(nameof(update)), cancellationToken).ConfigureAwait(false);

    private async Task<string> RespondAsync(IReadOnlyList<TalkyMessage> messages, Func<string, CancellationToken, Task>? update, CancellationToken cancellationToken)
    {
        if (messages is null)
            throw new ArgumentNullException(nameof(messages));
        TalkyDialogueException? last = null;
        // Copy of the routing list taken once, so the loop bound and entries stay fixed across the
        // awaits even if options.Models changes.
        var models = Models();
        for (var i = 0; i < models.Length; i++)
        {
            string text;
            TalkyGenerateResult result;
            try
            {
                // Each candidate gets a fresh request with a new RequestId.
                var request = Request(messages, models[i]);
                if (update != null)
                {
                    var streamed = new System.Text.StringBuilder();
                    // update receives the full text built so far, not the delta: deltas "He" then
                    // "llo" give "He" then "Hello". On fallthrough, the next candidate starts from
                    // empty text, after earlier partial text may already have gone to update.
                    result = await _llm.GenerateStreamingAsync(request, async (delta, ct) =>
                    {
                        streamed.Append(delta);
                        await update(streamed.ToString(), ct).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);
                    text = streamed.ToString();
                }
                else
                {
                    result = await _llm.GenerateAsync(request, cancellationToken).ConfigureAwait(false);
                    text = result.Text ?? "";
                }
            }
            catch (TalkyLlmException ex) when (Terminal(ex.Code))
            {
                // Terminal codes are checked first, so they stop the walk even when the exception
                // is marked retryable.
                throw new TalkyDialogueException(ex.Code, ex.Message, ex);
            }
            catch (TalkyLlmException ex) when (ex.Retryable && i < models.Length - 1)
            {
                // Retryable transport/server errors fall through to the next
                // routing model instead of failing outright.
                last = new TalkyDialogueException(ex.Code, ex.Message, ex);
                continue;
            }
            catch (TalkyLlmException ex)
            {
                // Reached for a non-retryable error, or for a retryable one on the last candidate,
                // which is thrown as that candidate's own error.
                throw new TalkyDialogueException(ex.Code, ex.Message, ex);
            }

            if (!result.Succeeded)
            {
                // The code comes from the error, else from the status text, else it is "error".
                var code = result.Error?.Code ?? (string.IsNullOrWhiteSpace(result.Status) ? "error" : result.Status!);
                var message = result.Error?.Message ?? "Talky returned an error.";
                var failure = new TalkyDialogueException(code, message);
                // With FallThroughRefusals set, a blocked result moves on even when its error is
                // not marked retryable.
                var fallthroughRefusal = _options.FallThroughRefusals && (code == "content_blocked" || code == "abuse_blocked");
                if (i < models.Length - 1 && (result.Error?.Retryable == true || fallthroughRefusal))
                {
                    last = failure;
                    continue;
                }
                throw failure;
            }
            // A successful result with blank text counts as a failure; on a streaming call, the
            // text is what the deltas built, not result.Text.
            if (string.IsNullOrWhiteSpace(text))
            {
                var failure = new TalkyDialogueException("empty_response", "Talky returned no output.");
                if (i < models.Length - 1)
                {
                    last = failure;
                    continue;
                }
                throw failure;
            }
            return text;
        }
        // Reached only with an empty routing list, because the final candidate always returns or
        // throws.
        throw last ?? new TalkyDialogueException("error", "Talky never reached a routing candidate.");
    }

    private string[] Models()
    {
        var list = new string[_options.Models.Count];
        for (var i = 0; i < list.Length; i++)
            list[i] = _options.Models[i];
        return list;
    }

    // Code-based classification: configuration errors, unauthorized and refusals
    // (unless allowed to fall through) never walk the routing list, even if the
    // wire frame set retryable.
    private bool Terminal(string code)
        => code == "empty_input" || code == "request_too_large" || code == "invalid_json" || code == "unauthorized" ||
           ((code == "content_blocked" || code == "abuse_blocked") && !_options.FallThroughRefusals);

    private TalkyGenerateRequest Request(IReadOnlyList<TalkyMessage> messages, string model)
    {
        var request = new TalkyGenerateRequest
        {
            RequestId = System.Guid.NewGuid().ToString("N"),
            Surface = _options.Surface,
            Model = model,
            Assistant = _options.Assistant,
            Reasoning = _options.Reasoning
        };
        request.Params.Temperature = _options.Temperature;
        request.Params.MaxTokens = _options.MaxTokens;
        request.Params.MaxOutputTokens = _options.MaxOutputTokens;
        request.Params.ResponseFormat = _options.ResponseFormat;
        foreach (var m in messages)
            request.Messages.Add(m);
        // On the completion surface, the messages become Prompt and the message list is emptied,
        // so the request carries only the prompt.
        if (string.Equals(request.Surface, "completion", StringComparison.OrdinalIgnoreCase))
        {
            request.Prompt = CompletionPrompt(messages);
            request.Messages.Clear();
        }
        foreach (var kv in _options.Metadata)
            request.Metadata[kv.Key] = kv.Value;
        return request;
    }

    /// <summary>
    /// Example: [System "Be brief", User " hi "] yields "system:\nBe
    /// brief\n\nuser:\nhi\n\nassistant:\n"; an empty list yields "" with no assistant cue.
    /// </summary>
    private static string CompletionPrompt(IReadOnlyList<TalkyMessage> messages)
    {
        var parts = new System.Text.StringBuilder();
        foreach (var message in messages)
        {
            if (parts.Length > 0)
                parts.Append("\n\n");
            parts.Append(RoleName(message.Role)).Append(":\n");
            parts.Append(message.Content.Trim());
        }
        if (parts.Length > 0)
            parts.Append("\n\nassistant:\n");
        return parts.ToString();
    }

    /// <summary>
    /// Developer messages are labelled system; any role not listed, including User, becomes user.
    /// </summary>
    private static string RoleName(TalkyMessageRole role)
        => role switch
        {
            TalkyMessageRole.Assistant => "assistant",
            TalkyMessageRole.Developer => "system",
            TalkyMessageRole.System => "system",
            _ => "user"
        };
}

/// <summary>Deterministic offline dialog: "(echo) " type, keeping the quoted tail.</summary>
public sealed class TalkyEchoDialogue : ITalkyDialogue
{
    private const int MaxEcho = 80;

    public Task<string> RespondAsync(IReadOnlyList<TalkyMessage> messages, CancellationToken cancellationToken = default)
    {
        // Echo the last user message.
        var input = "";
        // Scans backwards for the most recent user message; with none, the reply is just "Dialog:
        // (echo) ".
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].Role == TalkyMessageRole.User)
            {
                input = messages[i].Content;
                break;
            }
        }
        var text = LastQuoted(input);
        if (text.Length == 0)
            text = input.Trim();
        // Strips repeated "(echo) " prefixes, so echoing an earlier echo does not stack them.
        while (text.StartsWith("(echo) ", StringComparison.Ordinal))
            text = text.Substring("(echo) ".Length);
        // Longer text is cut to 80 characters and an ellipsis is added.
        if (text.Length > MaxEcho)
            text = text.Substring(0, MaxEcho) + "…";
        return Task.FromResult("Dialog: (echo) " + text);
    }

    private static string LastQuoted(string text)
    {
        // Takes the text between the last two double quotes: say "hi" now gives hi. No quote, a
        // single quote, or a last quote at index 0 gives "", and the caller falls back to the
        // trimmed input.
        var end = text.LastIndexOf('"');
        if (end <= 0)
            return "";
        var start = text.LastIndexOf('"', end - 1);
        return start >= 0 ? text.Substring(start + 1, end - start - 1) : "";
    }
}

/// <summary>A classified generation failure the host can distinguish by code.</summary>
public sealed class TalkyDialogueException : Exception
{
    /// <summary>
    /// A blank message falls back to the code as passed; a blank code becomes "error", so Code is
    /// never blank.
    /// </summary>
    public TalkyDialogueException(string code, string message, Exception? inner = null)
        : base(string.IsNullOrWhiteSpace(message) ? code : message, inner)
    {
        Code = string.IsNullOrWhiteSpace(code) ? "error" : code;
    }

    public string Code { get; }
}
