/*
 * An immutable chat message with a role, content that is never null, and a cache flag. The static
 * helpers build uncached messages for each role, and Cached returns a copy with the flag changed
 * instead of altering the message.
 */
namespace TalkyLlm;

public sealed class TalkyMessage
{
    public TalkyMessage(TalkyMessageRole role, string content, bool cache = false)
    {
        Role = role;
        Content = content ?? string.Empty;
        Cache = cache;
    }

    public TalkyMessageRole Role { get; }
    public string Content { get; }
    public bool Cache { get; }

    public TalkyMessage Cached(bool cache = true) => new(Role, Content, cache);

    public static TalkyMessage System(string content) => new(TalkyMessageRole.System, content);
    public static TalkyMessage Developer(string content) => new(TalkyMessageRole.Developer, content);
    public static TalkyMessage User(string content) => new(TalkyMessageRole.User, content);
    public static TalkyMessage Assistant(string content) => new(TalkyMessageRole.Assistant, content);
}
