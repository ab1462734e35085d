/*
 * Finds where a {{ ... }} template starting at a given index ends, scanning character by
 * character. The scan tracks nested {{ openings, single { } pairs and quoted text. Only a }} that
 * closes the outermost opening, outside quotes and with every single brace closed, ends the
 * template.
 */
namespace Cel;

/// A template's **body** rather than a regex's first match. `{{ ( {a: 1}.a + 2 ) }}`
/// needs its braces to balance, so the closing is the first `}}` that does not
/// leave the expression unclosed.
public static class TemplateReader
{
    public const string Open = "{{";
    public const string Close = "}}";

    public static TemplateToken? ReadToken(string text, int start)
    {
        if (!text[start..].StartsWith(Open, StringComparison.Ordinal))
        {
            return null;
        }

        var pos = start + Open.Length;
        var depth = 1;
        var nested = 0;
        var quote = '\0';
        // Inside a quote a backslash skips the next character, so an escaped quote cannot end the
        // string early.
        var escapeNext = false;

        while (pos < text.Length)
        {
            var c = text[pos];

            if (quote != '\0')
            {
                if (escapeNext)
                {
                    escapeNext = false;
                    pos++;
                    continue;
                }

                if (c == '\\')
                {
                    escapeNext = true;
                    pos++;
                    continue;
                }

                if (c == quote)
                {
                    quote = '\0';
                }

                pos++;
                continue;
            }

            if (c == '"' || c == '\'')
            {
                quote = c;
                pos++;
                continue;
            }

            // The {{ check runs before the single-brace one, so a nested template raises depth
            // rather than nested.
            if (text[pos..].StartsWith(Open, StringComparison.Ordinal))
            {
                depth++;
                pos += Open.Length;
                continue;
            }

            if (c == '{')
            {
                nested++;
                pos++;
                continue;
            }

            // A } that closes a single brace is taken before the }} check, so in {{ {a:{b:1}} }}
            // the inner }} closes the two maps and only the final }} ends the template.
            if (nested > 0 && c == '}')
            {
                nested--;
                pos++;
                continue;
            }

            if (text[pos..].StartsWith(Close, StringComparison.Ordinal))
            {
                depth--;
                pos += Close.Length;
                if (depth == 0)
                {
                    // Raw keeps the delimiters, Body is the text between them, and End is the
                    // index just past the closing }}.
                    return new TemplateToken(text[start..pos], text[(start + Open.Length)..(pos - Close.Length)], pos);
                }

                continue;
            }

            pos++;
        }

        // Text that runs out before the closing, including inside an unclosed quote, yields null.
        return null;
    }
}

public sealed class TemplateToken
{
    public TemplateToken(string raw, string body, int end) { Raw = raw; Body = body; End = end; }
    public string Raw { get; }
    public string Body { get; }
    public int End { get; }
}
