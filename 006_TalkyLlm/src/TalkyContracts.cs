namespace TalkyLlm;

/// <summary>One buffered generation call against the gateway.</summary>
public interface ITalkyLlm
{
    Task<TalkyGenerateResult> GenerateAsync(TalkyGenerateRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Generation that hands each text delta to the receiver as it arrives.</summary>
public interface ITalkyStreamingLlm : ITalkyLlm
{
    Task<TalkyGenerateResult> GenerateStreamingAsync(
        TalkyGenerateRequest request,
        Func<string, CancellationToken, Task> receive,
        CancellationToken cancellationToken = default);
}

/// <summary>Text to speech; the result carries the audio as base64.</summary>
public interface ITalkyTts
{
    Task<TalkyGenerateResult> SynthesizeAsync(TalkyGenerateRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Speech that hands each audio chunk to the receiver as it arrives.</summary>
public interface ITalkyStreamingTts : ITalkyTts
{
    Task<TalkyGenerateResult> SynthesizeStreamingAsync(
        TalkyGenerateRequest request,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive,
        CancellationToken cancellationToken = default);
}

/// <summary>One NPC brain: a chat transcript in, the reply text out.</summary>
public interface ITalkyDialogue
{
    Task<string> RespondAsync(IReadOnlyList<TalkyMessage> messages, CancellationToken cancellationToken = default);
}

/// <summary>A brain that also reports the reply so far while it is generated.</summary>
public interface ITalkyStreamingDialogue : ITalkyDialogue
{
    Task<string> RespondStreamingAsync(
        IReadOnlyList<TalkyMessage> messages,
        Func<string, CancellationToken, Task> update,
        CancellationToken cancellationToken = default);
}

public static class TalkyLlmExtensions
{
    /// <summary>
    /// Streams through an <see cref="ITalkyStreamingLlm"/>; any other model makes one buffered call
    /// and hands its whole text to the receiver once. Empty text is never delivered.
    /// </summary>
    public static async Task<TalkyGenerateResult> GenerateStreamingAsync(
        this ITalkyLlm llm,
        TalkyGenerateRequest request,
        Func<string, CancellationToken, Task> receive,
        CancellationToken cancellationToken = default)
    {
        if (llm is ITalkyStreamingLlm streaming)
            return await streaming.GenerateStreamingAsync(request, receive, cancellationToken).ConfigureAwait(false);
        var result = await llm.GenerateAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Text.Length > 0)
            await receive(result.Text, cancellationToken).ConfigureAwait(false);
        return result;
    }
}
