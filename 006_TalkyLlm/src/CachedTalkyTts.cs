/*
 * Caches synthesized speech on disk by content, wrapping another ITalkyTts. Both synthesis methods
 * resolve the format (mp3 by default) and build a file path from TalkySpeech.ContentKey. On a hit
 * they return the file as a completed result with base64 audio. On a miss they call the inner
 * synthesizer and store the bytes only when the result succeeded with non-empty audio. Disk read
 * and write errors are swallowed, so the cache degrades to a pass-through instead of failing a
 * request.
 */
using System.Globalization;

namespace TalkyLlm;

/// <summary>
/// Content-addressed audio cache shared by every caller. A key is the SHA-256 of
/// model, voice, format, speed, lang and text, so identical text in the same
/// voice is synthesized once and replayed afterwards.
/// Bytes stored at &lt;dir&gt;/&lt;key&gt;.&lt;format&gt;.
/// </summary>
public sealed class CachedTalkyTts : ITalkyStreamingTts
{
    private readonly ITalkyTts _inner;
    private readonly string _dir;

    public CachedTalkyTts(ITalkyTts inner, string? dir = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // A null or whitespace directory falls back to the per-user default; the directory itself
        // is created lazily by Save.
        _dir = string.IsNullOrWhiteSpace(dir) ? DefaultDir() : dir!;
    }

    public async Task<TalkyGenerateResult> SynthesizeAsync(TalkyGenerateRequest request, CancellationToken cancellationToken = default)
    {
        request = request ?? throw new ArgumentNullException(nameof(request));
        var format = Format(request);
        var path = PathFor(request, format);
        var cached = Load(path);
        if (cached is not null)
            return TalkyGenerateResult.Completed(null, request.RequestId, "speech", request.Model, string.Empty, null, Convert.ToBase64String(cached), format);
        var result = await _inner.SynthesizeAsync(request, cancellationToken).ConfigureAwait(false);
        if (result.Succeeded && !string.IsNullOrEmpty(result.Audio))
            Save(path, result.AudioBytes);
        return result;
    }

    public async Task<TalkyGenerateResult> SynthesizeStreamingAsync(TalkyGenerateRequest request, Func<ReadOnlyMemory<byte>, CancellationToken, Task> receive, CancellationToken cancellationToken = default)
    {
        request = request ?? throw new ArgumentNullException(nameof(request));
        receive = receive ?? throw new ArgumentNullException(nameof(receive));
        var format = Format(request);
        var path = PathFor(request, format);
        var cached = Load(path);
        if (cached is not null)
        {
            // A hit reaches receive as one chunk holding the whole file, not as the chunks the
            // original synthesis produced.
            await receive(cached, cancellationToken).ConfigureAwait(false);
            return TalkyGenerateResult.Completed(null, request.RequestId, "speech", request.Model, string.Empty, null, Convert.ToBase64String(cached), format);
        }
        TalkyGenerateResult result;
        // The inner synthesizer streams natively when it can; otherwise the complete audio is
        // synthesized first and handed over in a single receive call, skipped when there are no
        // bytes.
        if (_inner is ITalkyStreamingTts streaming)
            result = await streaming.SynthesizeStreamingAsync(request, receive, cancellationToken).ConfigureAwait(false);
        else
        {
            result = await _inner.SynthesizeAsync(request, cancellationToken).ConfigureAwait(false);
            if (result.AudioBytes.Length > 0)
                await receive(result.AudioBytes, cancellationToken).ConfigureAwait(false);
        }
        if (result.Succeeded && !string.IsNullOrEmpty(result.Audio))
            Save(path, result.AudioBytes);
        return result;
    }

    /// <summary>
    /// This method and ContentKey apply the same mp3 default, so a blank format gives a .mp3 file
    /// whose key was also computed with mp3.
    /// </summary>
    private string PathFor(TalkyGenerateRequest request, string format)
        => Path.Combine(_dir, TalkySpeech.ContentKey(request) + "." + format);

    private static string Format(TalkyGenerateRequest request)
        => string.IsNullOrWhiteSpace(request.Format) ? "mp3" : request.Format!;

    private static byte[]? Load(string path)
    {
        // A missing file, an I/O error or denied access all count as a miss (null); other
        // exceptions still propagate.
        try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Save(string path, byte[] bytes)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir!);
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cache write errors never fail speech */ }
    }

    /// <summary>Per-user cache directory for synthesized speech.</summary>
    public static string DefaultDirectory => TalkyEnvironment.CacheDir("tts");

    private static string DefaultDir() => DefaultDirectory;
}

public static class TalkySpeech
{
    /// <summary>
    /// Content key for a line of speech − everything that changes the audio.
    /// </summary>
    public static string ContentKey(TalkyGenerateRequest request)
    {
        var format = string.IsNullOrWhiteSpace(request.Format) ? "mp3" : request.Format;
        // Round-trip formatting with the invariant culture keeps distinct speeds distinct and
        // locale-independent (1.5 is "1.5", never "1,5"); a null speed adds an empty field.
        var speed = request.Speed is { } s ? s.ToString("R", CultureInfo.InvariantCulture) : "";
        // NUL separators keep adjacent fields from running together: model "ab" with voice "c"
        // hashes differently from model "a" with voice "bc". Null fields count as empty.
        return TalkyLlm.Internal.Hashing.Sha256Hex(string.Join("\0",
            request.Model ?? "", request.Voice ?? "", format, speed,
            request.Lang ?? "", request.Prompt ?? ""));
    }
}
