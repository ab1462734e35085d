namespace Cel;

/// A lexer token. `Value` is the raw matched text, except for a quoted string,
/// whose value has the quotes stripped and escapes resolved: `'o\'hello'` lexes
/// as the single `Quote` token `o'hello`.
public sealed class Token : IEquatable<Token>
{
    /// <summary>
    /// For a Quote token, `value` is the unescaped contents without the quotes.
    /// </summary>
    public Token(TokenType type, string value) { Type = type; Value = value; }
    public TokenType Type { get; }
    public string Value { get; }

    /// <summary>
    /// Equality compares type and text only, so two tokens with the same text are equal wherever
    /// they occur.
    /// </summary>
    public bool Equals(Token? other) => other != null && Type == other.Type && Value == other.Value;
    public override bool Equals(object? obj) => Equals(obj as Token);
    public override int GetHashCode() => HashCode.Combine(Type, Value);
}
