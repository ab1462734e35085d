/*
 * Holds one HTTP reply for LoopbackServer to write: code, reason phrase, content type and body,
 * with factories for JSON, plain text and empty replies.
 */
namespace GameRunner.Render;

/// The response written back for one loopback request.
internal readonly record struct LoopbackResponse(int Code, string Status, string ContentType, string Body)
{
    public static LoopbackResponse Json(int code, string status, string body)
        => new(code, status, "application/json; charset=utf-8", body);

    public static LoopbackResponse Text(int code, string status, string body)
        => new(code, status, "text/plain; charset=utf-8", body);

    /// <summary>
    /// An empty content type makes Write omit the Content-Type header.
    /// </summary>
    public static LoopbackResponse Empty(int code, string status) => new(code, status, "", "");
}
