using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// One statement as the lexer read it: Subject verb args..., a dialogue line, a text verb or a
/// """ block. Text holds the text of those three; Args the argument column of the rest.
/// </summary>
internal sealed class DramaLine
{
    /// <summary>
    /// One-based line in its file; the compiler shifts it by the lines of the files read before.
    /// </summary>
    public int Number { get; set; }
    public bool Replace { get; init; }
    public string Subject { get; init; } = "";
    public string Verb { get; init; } = "";
    public string Text { get; init; } = "";
    public List<DramaArg> Args { get; init; } = [];
}

/// <summary>
/// Text is the written word of a token, quoted string or expression; Value is the parsed
/// bracketed value of a Value argument, whose Text is empty.
/// </summary>
internal sealed class DramaArg(DramaArgKind kind, string text, JsonNode? value)
{
    public DramaArgKind Kind { get; } = kind;
    public string Text { get; } = text;
    public JsonNode? Value { get; } = value;
    /// <summary>
    /// Null for a bracketed value, so word lists keep one entry per argument and still tell
    /// words from maps and lists.
    /// </summary>
    public string? Word => Kind == DramaArgKind.Value ? null : Text;
}

/// <summary>
/// Problems carry the one-based line of the file that was lexed.
/// </summary>
internal sealed class LexResult
{
    public List<DramaLine> Lines { get; } = [];
    public List<(int Line, string Message)> Problems { get; } = [];
}
