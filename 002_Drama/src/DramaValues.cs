/*
 * Reads one lenient JSON5-style value out of a larger text, starting at a given offset, and builds
 * it as System.Text.Json nodes along with the offset where the value ends. Parse runs a private
 * recursive-descent Parser that moves a single cursor, At, through whitespace, comments, objects,
 * arrays, strings and bare scalars. Every syntax error is thrown as a ValueException that carries
 * an offset. Parse catches that exception and takes the end from Recover, which scans by brackets
 * and quotes from the original offset, so even a broken value has a definite end. LineColumn turns
 * any such offset into a one-based position for messages.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Drama;

/// <summary>
/// Lenient JSON5 value lexing, for the argument column: keys, singly-quoted
/// strings, single-line and block comments, and bare scalars, beside the JSON
/// the grammar speaks.
/// </summary>
internal static class DramaValues
{
    /// <summary>Parses one JSON5 value from the text, from one offset.</summary>
    public static ValueResult Parse(string source, int at)
    {
        var parser = new Parser(source, at);
        try
        {
            parser.Space();
            // On success End is the cursor just past the value, so trailing whitespace or comments
            // after it are left for the caller.
            return new ValueResult { Value = parser.Value(), End = parser.At };
        }
        catch (ValueException caught)
        {
            // Recover restarts from the original offset, not from the failure point, so ErrorAt
            // and End usually differ; Value stays unset here.
            return new ValueResult { End = Recover(source, at), ErrorAt = caught.At, Error = caught.Message };
        }
    }

    /// <summary>
    /// Where a directive ends, when its value does not parse.  The value has to
    /// end where some other column can find the next line, so this walks the
    /// text and does not read it as a value: a quoted string keeps its commas,
    /// brackets, and apostrophes, an inner closer is not the end of the column,
    /// and a newline at zero depth is.
    /// </summary>
    public static int Recover(string source, int at)
    {
        // Depth counts open brackets of both kinds together, so a mismatched pair such as "[}"
        // still closes at depth zero.
        var depth = 0;
        for (var index = at; index < source.Length; index++)
        {
            var character = source[index];
            if (character is '"' or '\'')
            {
                // Quoted text is skipped, including any newlines inside it, and a backslash skips
                // the following character. For "['a]b'] x", the quoted ] is skipped and the scan
                // returns the offset just past the second ].
                for (index++; index < source.Length && source[index] != character; index++)
                    if (source[index] == '\\') index++;
            }
            else if (character == '/' && At(source, index + 1) == '/')
            {
                // Stops just before the newline, so the loop's increment lands on it and the
                // depth-zero newline branch can end the column there.
                for (; index + 1 < source.Length && source[index + 1] != '\n'; index++) { }
            }
            else if (character == '/' && At(source, index + 1) == '*')
            {
                var end = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
                // Points index at the closing '/' so the loop's increment steps past it; an
                // unterminated block runs to the end of the text.
                index = end < 0 ? source.Length : end + 1;
            }
            else if (character is '{' or '[')
            {
                depth++;
            }
            else if (character is '}' or ']')
            {
                // A closer that brings depth to zero or below ends the value just after it, and
                // that includes a stray closer at the very start.
                if (--depth <= 0) return index + 1;
            }
            else if (depth == 0 && character == '\n')
            {
                return index;
            }
        }
        // With no closing bracket and no depth-zero newline, the rest of the text is taken as the
        // value.
        return source.Length;
    }

    /// <summary>The slot's one-based line and column, for a marker that has the offset.</summary>
    public static (int Line, int Column) LineColumn(string source, int at)
    {
        var line = 1;
        var start = 0;
        for (var index = 0; index < at && index < source.Length; index++)
            if (source[index] == '\n')
            {
                line++;
                start = index + 1;
            }
        return (line, at - start + 1);
    }

    /// <summary>
    /// Returns '\0' for out-of-range offsets, so lookahead at the end of the text needs no separate
    /// length check.
    /// </summary>
    private static char At(string source, int at)
        => at < 0 || at >= source.Length ? '\0' : source[at];

    /// <summary>
    /// Carries the offset of the failure as well as the message, so Parse can report both.
    /// </summary>
    private sealed class ValueException(int at, string message) : Exception(message)
    {
        public int At { get; } = at;
    }

    /// <summary>
    /// A single mutable cursor, At, is shared by all members. Each parse method begins with the
    /// cursor on its first character and leaves it just past what it read.
    /// </summary>
    private sealed class Parser(string source, int at)
    {
        private readonly string _source = source;

        public int At { get; private set; } = at;

        public void Space()
        {
            while (true)
            {
                while (At < _source.Length && char.IsWhiteSpace(_source[At])) At++;
                // A line comment leaves the cursor on its newline, and the next pass of the loop
                // consumes that newline as whitespace.
                if (Starts("//"))
                {
                    var end = _source.IndexOf('\n', At);
                    At = end < 0 ? _source.Length : end;
                }
                else if (Starts("/*"))
                {
                    var end = _source.IndexOf("*/", At + 2, StringComparison.Ordinal);
                    if (end < 0) Fail("unterminated /* comment");
                    At = end + 2;
                }
                else
                {
                    return;
                }
            }
        }

        public JsonNode? Value()
        {
            // The first character picks the form: brackets and quotes have their own readers, and
            // anything else is read as a bare scalar.
            if (At >= _source.Length) Fail("expected a value");
            return _source[At] switch
            {
                '{' => Object(),
                '[' => Array(),
                '"' => JsonValue.Create(String('"')),
                '\'' => JsonValue.Create(String('\'')),
                _ => Scalar(),
            };
        }

        private JsonObject Object()
        {
            var result = new JsonObject();
            // Steps past the '{' that Value has already matched.
            At++;
            while (true)
            {
                Space();
                // Checking for '}' before each key accepts both an empty object and a trailing
                // comma such as "{a: 1,}".
                if (Take('}')) return result;
                var keyAt = At;
                var key = Key();
                // The duplicate error points at the start of the repeated key, not at the cursor
                // after it.
                if (result.ContainsKey(key)) Fail($"duplicate key '{key}'", keyAt);
                Space();
                if (!Take(':')) Fail($"expected ':' after key '{key}'");
                Space();
                result[key] = Value();
                Space();
                // When the comma is taken, the character just consumed is ',' and the loop goes
                // on. Only a consumed '}' ends the object.
                if (!Take(',') && !Take('}'))
                    Fail("expected ',' or '}' in object");
                else if (_source[At - 1] == '}') return result;
            }
        }

        private JsonArray Array()
        {
            var result = new JsonArray();
            At++;
            while (true)
            {
                Space();
                // As with objects, this check allows an empty array and a trailing comma.
                if (Take(']')) return result;
                result.Add(Value());
                Space();
                if (!Take(',') && !Take(']'))
                    Fail("expected ',' or ']' in array");
                else if (_source[At - 1] == ']') return result;
            }
        }

        /// <summary>A key is a quoted string or a bare word.</summary>
        private string Key()
        {
            // When a key is not quoted it runs up to a delimiter, so "a-b" is a valid key and ':'
            // ends it.
            if (At < _source.Length && _source[At] is '"' or '\'') return String(_source[At]);
            var bare = Bare();
            if (bare.Length == 0) Fail("expected a key");
            return bare;
        }

        /// <summary>A run of characters up to whitespace or a delimiter.</summary>
        private string Bare()
        {
            var start = At;
            while (At < _source.Length)
            {
                var character = _source[At];
                // Quotes and structural characters end a bare run. A '/' ends it only when it
                // begins a comment.
                if (char.IsWhiteSpace(character) || ",{}[]:\"'".Contains(character)) break;
                if (character == '/' && At + 1 < _source.Length && _source[At + 1] is '*' or '/') break;
                At++;
            }
            return _source[start..At];
        }

        private string String(char quote)
        {
            var builder = new List<char>();
            At++;
            while (true)
            {
                // A raw line break before the closing quote is an error. Only an escaped line
                // break may continue a string.
                if (At >= _source.Length || _source[At] is '\n' or '\r')
                    Fail("unterminated string");
                var character = _source[At++];
                if (character == quote) return new string(builder.ToArray());
                if (character != '\\')
                {
                    builder.Add(character);
                    continue;
                }
                if (At >= _source.Length) Fail("unterminated string");
                var key = _source[At++];
                // A backslash followed by a line ending adds nothing to the string.
                if (key is '\n' or '\u2028' or '\u2029')
                    continue;                   // a line can end in an escape
                if (key == '\r')
                {
                    if (At < _source.Length && _source[At] == '\n') At++;
                    continue;                   // CRLF is one end to a line
                }
                builder.Add(key switch
                {
                    '\\' => '\\',
                    '\'' => '\'',
                    '"' => '"',
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    'b' => '\b',
                    'f' => '\f',
                    'v' => '\v',
                    '0' => '\0',
                    'x' => Hex(2),
                    'u' => Hex(4),
                    '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9'
                        => throw new ValueException(At - 2, $"invalid escape \\{key}"),
                    _ => key,
                });
            }
        }

        private char Hex(int count)
        {
            // Requires all count characters to be present before parsing them as one hex number.
            if (At + count > _source.Length) Fail("bad hex escape");
            if (!int.TryParse(_source.Substring(At, count), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
                Fail("bad hex escape");
            At += count;
            return (char)value;
        }

        private JsonNode? Scalar()
        {
            // An empty word means the cursor sits on a delimiter, for example a ',' or '}' where a
            // value was expected.
            var word = Bare();
            if (word.Length == 0) Fail("expected a value");
            // C# null is how a JSON null is represented in a JsonNode tree.
            if (word == "null") return null;
            if (word == "true") return JsonValue.Create(true);
            if (word == "false") return JsonValue.Create(false);
            // Decimal numbers are tried before the NaN, Infinity and hex forms. Every number is
            // stored as a double.
            if (Number(word, out var number)) return JsonValue.Create(number);
            if (word is "NaN" or "+NaN" or "-NaN")
                return JsonValue.Create(double.NaN);
            if (word is "Infinity" or "+Infinity")
                return JsonValue.Create(double.PositiveInfinity);
            if (word is "-Infinity")
                return JsonValue.Create(double.NegativeInfinity);
            // Hex words become doubles, so "0x1F" gives 31 and "-0x10" gives -16.
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(word[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex))
                return JsonValue.Create((double)hex);
            if (word.StartsWith("-0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(word[3..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex2))
                return JsonValue.Create((double)-hex2);
            if (word.StartsWith("+0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(word[3..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex3))
                return JsonValue.Create((double)hex3);
            // Any other bare word is taken as a string.
            return JsonValue.Create(word);
        }

        private static bool Number(string text, out double value)
        {
            // A leading zero on a whole number makes it fail here, so "007" or "-05" falls through
            // Scalar and becomes a string.
            value = 0;
            // A leading zero on a whole number is allowed only for zero itself.
            if (text.Length > 1 && (text[0] == '0'
                || text.StartsWith("-0") || text.StartsWith("+0"))
                && !text.Contains('.') && !text.Contains('e') && !text.Contains('E'))
                return text == "0" || text == "-0" || text == "+0";
            // Float style accepts a sign, a decimal point and an exponent, so "1e5" and "-0.5" are
            // read as numbers.
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private bool Take(char c)
        {
            // Consumes the character only when it matches, so a failed Take leaves the cursor
            // where it was.
            if (At >= _source.Length || _source[At] != c) return false;
            At++;
            return true;
        }

        private bool Starts(string value)
            => At + value.Length <= _source.Length
               && string.Compare(_source, At, value, 0, value.Length, StringComparison.Ordinal) == 0;

        /// <summary>
        /// DoesNotReturn lets flow analysis treat the code after each Fail call as unreachable. The
        /// error is reported at the cursor unless an offset is given.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private void Fail(string message, int? at = null) => throw new ValueException(at ?? At, message);
    }
}
