/*
 * Splits expression text into tokens by trying, at each position, a whole template, a quoted
 * string, a number, a word and whitespace in that order, and otherwise taking one character as
 * punctuation. Each pattern is anchored at the current position and the first match wins, so this
 * order settles ambiguities. Whitespace is kept as Space tokens, which the parser drops.
 */
using System.Text.RegularExpressions;

namespace Cel;

/// Lexes a `{{ ... }}` body (braces included). A template deliberately stays
/// contiguous so templates can nest: `JSON.stringify(JSON.parse("{{a}}"))`.
public static class Tokenizer
{
    /// <summary>
    /// An unterminated quote matches neither pattern and falls through to punctuation, leaving the
    /// quote character as its own token.
    /// </summary>
    private static readonly Regex DoubleQuote = new("^\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
    private static readonly Regex SingleQuote = new("^'((?:[^'\\\\]|\\\\.)*)'", RegexOptions.Compiled);
    /// <summary>
    /// Hex is tried before decimal, otherwise 0x1F would lex as the number 0 followed by the word
    /// x1F.
    /// </summary>
    private static readonly Regex HexNumber = new("^-?0x[0-9a-fA-F]+", RegexOptions.Compiled);
    private static readonly Regex DecNumber = new("^-?[0-9]+\\.?[0-9]*([eE][+-]?[0-9]+)?", RegexOptions.Compiled);
    private static readonly Regex DotNumber = new("^-?\\.[0-9]+([eE][+-]?[0-9]+)?", RegexOptions.Compiled);
    /// <summary>
    /// Words include digits, so numbers must be tried first: 12ab lexes as 12 then ab.
    /// </summary>
    private static readonly Regex Word = new("^[$_\\p{L}\\p{N}]+", RegexOptions.Compiled);
    private static readonly Regex Space = new("^\\s+", RegexOptions.Compiled);

    public static IReadOnlyList<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        var pos = 0;
        while (pos < source.Length)
        {
            var rest = source[pos..];
            var template = TemplateReader.ReadToken(rest, 0);
            if (template != null)
            {
                tokens.Add(new Token(TokenType.Template, template.Raw));
                // ReadToken ran on the remainder from index 0, so End is exactly the length
                // consumed.
                pos += template.End;
                continue;
            }

            var quoted = MatchQuote(rest);
            if (quoted != null)
            {
                tokens.Add(new Token(TokenType.Quote, Unescape(quoted.Groups[1].Value)));
                pos += quoted.Value.Length;
                continue;
            }

            var number = MatchFirst(rest, HexNumber, DecNumber, DotNumber);
            if (number != null)
            {
                tokens.Add(new Token(TokenType.Number, number.Value));
                pos += number.Value.Length;
                continue;
            }

            var word = Word.Match(rest);
            if (word.Success)
            {
                tokens.Add(new Token(TokenType.Word, word.Value));
                pos += word.Value.Length;
                continue;
            }

            var space = Space.Match(rest);
            if (space.Success)
            {
                tokens.Add(new Token(TokenType.Space, space.Value));
                pos += space.Value.Length;
                continue;
            }

            tokens.Add(new Token(TokenType.Punctuation, rest[..1]));
            pos++;
        }

        return tokens;
    }

    private static Match? MatchQuote(string text) => MatchFirst(text, DoubleQuote, SingleQuote);
    private static Match? MatchFirst(string text, params Regex[] patterns)
    {
        foreach (var pattern in patterns)
        {
            var match = pattern.Match(text);
            if (match.Success)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// A backslash followed by any character keeps just that character, so an escaped quote becomes
    /// a bare quote and a doubled backslash becomes one.
    /// </summary>
    private static string Unescape(string text) => Regex.Replace(text, @"\\(.)", "$1");
}
