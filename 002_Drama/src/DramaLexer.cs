/*
 * Turns Drama script text into a LexResult of numbered DramaLine records plus line-numbered
 * problems. Lex walks the script line by line on a comment-stripped, trimmed copy and sorts each
 * line into a block close, dialogue, triple-quoted block, text verb or when-condition. Ordinary
 * argument lists fall through to Tokens. Tokens rescans the raw normalized source from the line's
 * start offset, so bracketed values and CEL lists may run over several lines, and it returns the
 * last line it consumed so Lex can resume after it. Problems are collected and the loop continues,
 * so one bad line does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drama;

internal static class DramaLexer
{
    public static LexResult Lex(string source)
    {
        // Normalizing CRLF first keeps the offsets in starts consistent with the single '\n'
        // separator that Tokens and Balanced scan for.
        source = source.Replace("\r\n", "\n");
        var lines = source.Split('\n');
        var result = new LexResult();
        // starts[k] is the offset of line k in source. Each step adds the line length plus one for
        // its '\n', so lines "ab" and "c" give 0, 3, 5, with one extra entry past the end that
        // Tokens uses as a bound.
        var starts = new List<int>{0};
        foreach (var line in lines) starts.Add(starts[^1] + line.Length + 1);
        for (var i = 0; i < lines.Length; i++)
        {
            var number = i + 1;
            var trimmed = StripComment(lines[i]).Trim();
            if (trimmed.Length == 0) continue;
            // Override counts only as a whole leading word, in any case: "override Bob name x"
            // matches and "Overrider x" does not. The flag is stored as Replace and also tells
            // Tokens to skip those eight characters.
            var replace = trimmed.Length >= 8
                && trimmed.StartsWith("Override", StringComparison.OrdinalIgnoreCase)
                && (trimmed.Length == 8 || char.IsWhiteSpace(trimmed[8]));
            if (replace)
            {
                trimmed = trimmed[8..].TrimStart();
            }
            // A bare Override with nothing after it is reported and the line is dropped.
            if (trimmed.Length == 0) { result.Problems.Add((number, "Override needs a declaration")); continue; }
            if (trimmed == "}")
            {
                result.Lines.Add(new DramaLine { Number = number, Subject = "}", Verb = "end" });
                continue;
            }
            // Dialogue is tried before word splitting, so "Alice: hi there" becomes a say line for
            // Alice with the text "hi there".
            if (Dialogue(trimmed) is { } say)
            {
                result.Lines.Add(new DramaLine { Number = number, Replace = replace, Subject = say.Subject, Verb = "say", Text = Unquote(say.Speech) });
                continue;
            }
            var remainder = trimmed;
            var subject = Head(remainder);
            remainder = remainder[subject.Length..].TrimStart();
            // A subject followed directly by '{' opens a node block with an empty verb, and the
            // '{' is left for Tokens to parse as a value.
            var node = remainder.StartsWith("{", StringComparison.Ordinal);
            var verb = node ? "" : Head(remainder);
            remainder = remainder[verb.Length..].TrimStart();
            if (subject.Length == 0 || (verb.Length == 0 && !node))
            {
                result.Problems.Add((number, "expected: Subject verb args..."));
                continue;
            }
            // A remainder of exactly """ starts a raw block. The following lines are taken
            // verbatim, with no comment stripping, up to a line that trims to """, and the loop
            // index moves past them. Without a closer the block runs to the end of the file and a
            // problem is recorded, but the line is still emitted.
            if (remainder == "\"\"\"")
            {
                var body = new List<string>();
                var closed = false;
                i++;
                for (; i < lines.Length; i++)
                {
                    if (lines[i].Trim() == "\"\"\"") { closed = true; break; }
                    body.Add(lines[i]);
                }
                if (!closed) result.Problems.Add((number, "unterminated \"\"\" block (needs a closing \"\"\")"));
                result.Lines.Add(new DramaLine { Number = number, Replace = replace, Subject = subject, Verb = verb, Text = Dedent(body) });
                continue;
            }
            // Text verbs keep the comment-stripped rest of the line as one string instead of
            // tokens, so Bob desc "a tall man" yields the text a tall man.
            if (DramaGrammar.TextVerbs.Contains(verb))
            {
                result.Lines.Add(new DramaLine { Number = number, Replace = replace, Subject = subject, Verb = verb, Text = Unquote(remainder) });
                continue;
            }
            // A when line must end in '{'. Everything between the verb and that brace becomes one
            // Expression argument, so "door when open == true {" gives "open == true". Reserved
            // subjects skip this branch and are tokenized.
            if (DramaGrammar.Is(verb, "when") && !DramaGrammar.Reserved.Contains(subject))
            {
                var fact = remainder.EndsWith("{", StringComparison.Ordinal) ? remainder[..^1].Trim() : "";
                if (fact.Length == 0) result.Problems.Add((number, "when needs: <entity> when <condition> {"));
                else result.Lines.Add(new DramaLine { Number = number, Replace = replace, Subject = subject, Verb = "when",
                    Args = { new DramaArg(DramaArgKind.Expression, fact, null) } });
                continue;
            }
            // Tokens reads the raw source and can consume later lines. i is set to the last line
            // it reached, and the loop's increment resumes on the line after that.
            var (args, next) = Tokens(source, starts, i, subject.Length, node, replace, result.Problems);
            result.Lines.Add(new DramaLine { Number = number, Replace = replace, Subject = subject, Verb = verb, Args = args });
            i = next;
        }
        return result;
    }

    /// <summary>
    /// Removes the longest leading-whitespace prefix shared by all non-blank lines, so "    a" and
    /// "      b" become "a" and "  b". It then joins the lines with '\n' and trims leading and
    /// trailing newlines. Whitespace-only lines are ignored when finding the margin and are emptied
    /// by TrimStart if they lack it.
    /// </summary>
    private static string Dedent(IReadOnlyList<string> body)
    {
        string? margin = null;
        foreach (var line in body)
        {
            if (line.Trim().Length == 0) continue;
            var cut = line[..(line.Length - line.TrimStart().Length)];
            margin = margin == null ? cut : Shared(margin, cut);
            // Once the shared prefix is empty nothing can be stripped, so the scan stops early.
            if (margin.Length == 0) break;
        }
        var lines = margin is { Length: > 0 }
            ? body.Select(x => x.StartsWith(margin, StringComparison.Ordinal) ? x[margin.Length..] : x.TrimStart())
            : body;
        return string.Join("\n", lines).Trim('\n');
    }

    /// <summary>
    /// Returns the longest common prefix, compared character by character: "\t  " and "\t " give
    /// "\t ".
    /// </summary>
    private static string Shared(string left, string right)
    {
        var at = 0;
        while (at < left.Length && at < right.Length && left[at] == right[at]) at++;
        return left[..at];
    }

    /// <summary>
    /// Scans one line of arguments from the raw source. It starts at the line's offset and skips
    /// the indentation, the Override word, the subject and, unless a node block opens, the verb.
    /// Spaces and tabs separate words, double quotes make Quoted arguments, and {{...}} templates
    /// stay inside a word. A '[' or '{' at the start of a word becomes a CEL Expression after an
    /// "=" token, and a structured Value otherwise. Returns the arguments and the index of the line
    /// where scanning stopped.
    /// </summary>
    private static (List<DramaArg> Args, int Line) Tokens(
        string source, IReadOnlyList<int> starts, int line, int subjectLength, bool node,
        bool replace, List<(int Line, string Message)> problems)
    {
        var args = new List<DramaArg>();
        var i = starts[line];
        while (i < source.Length && source[i] is '\t' or ' ') i++;
        if (replace) { i += 8; while (i < source.Length && source[i] is '\t' or ' ') i++; }
        i += subjectLength;
        while (i < source.Length && source[i] is '\t' or ' ') i++;
        // The verb is skipped by scanning to the next whitespace, matching how Head cut it in Lex.
        if (!node) for (; i < source.Length && !char.IsWhiteSpace(source[i]); i++) {}
        var word = new System.Text.StringBuilder();
        var quoted = false;
        // Flush emits the pending word. A quoted empty string still yields a Quoted argument with
        // empty text, while an empty unquoted word yields nothing.
        void Flush()
        {
            if (word.Length > 0 || quoted) args.Add(new DramaArg(quoted ? DramaArgKind.Quoted : DramaArgKind.Token, word.ToString(), null));
            word.Clear();
            quoted = false;
        }
        while (i < source.Length && source[i] is not '\n' and not '\0')
        {
            if (source[i] is '\t' or ' ') { Flush(); i++; continue; }
            // A // outside quotes, templates and bracketed values ends the arguments for this
            // line.
            if (Starts(source, i, "//")) { Flush(); i = EndOfLine(source, i); break; }
            // A {{ ... }} template is copied whole into the current word, counting nested pairs so
            // "{{a {{b}} c}}" stays one piece. It never runs past the end of the line.
            if (Starts(source, i, "{{"))
            {
                var depth = 1;
                var at = i + 2;
                while (at < source.Length && source[at] != '\n' && depth > 0)
                {
                    if (Starts(source, at, "{{")) { depth++; at += 2; }
                    else if (Starts(source, at, "}}")) { depth--; at += 2; }
                    else at++;
                }
                word.Append(source[i..at]);
                i = at;
                continue;
            }
            if (source[i] is '[' or '{' && word.Length == 0)
            {
                // After an "=" token, a bracketed value is kept as raw CEL text up to its matching
                // closer, possibly across lines. If there is no closer, the rest of the source is
                // taken and scanning ends.
                if (args.Count > 0 && args[^1].Kind == DramaArgKind.Token && args[^1].Text == "=")
                {
                    var end = Balanced(source, i);
                    if (end < 0)
                    {
                        problems.Add((line + 1, "unterminated CEL list"));
                        args.Add(new DramaArg(DramaArgKind.Expression, source[i..], null));
                        i = source.Length;
                    }
                    else
                    {
                        args.Add(new DramaArg(DramaArgKind.Expression, source[i..end], null));
                        i = end;
                    }
                    continue;
                }
                // Other bracketed values go to DramaValues.Parse. On error only a problem is
                // recorded, at the line from LineColumn, and no argument is added. Either way
                // scanning resumes at value.End.
                var value = DramaValues.Parse(source, i);
                if (value.ErrorAt >= 0)
                {
                    var at = DramaValues.LineColumn(source, value.ErrorAt);
                    problems.Add((at.Item1, value.Error));
                }
                else args.Add(new DramaArg(DramaArgKind.Value, "", value.Value));
                i = value.End;
                continue;
            }
            if (source[i] == '"')
            {
                quoted = true;
                // Quoted text has no escapes and runs to the next '"' or the end of the line,
                // whichever comes first.
                for (i++; i < source.Length && source[i] != '"' && source[i] != '\n'; i++) word.Append(source[i]);
                if (i < source.Length && source[i] == '"') i++; else problems.Add((line + 1, "unterminated string (needs a closing \")"));
                Flush();
                continue;
            }
            word.Append(source[i]);
            i++;
        }
        Flush();
        // Finds the last line whose start offset is at or before i, bounded by the line count. If
        // scanning stopped on this line's own '\n', the result is the current line.
        var next = line;
        while (next + 1 < starts.Count - 1 && starts[next + 1] <= i) next++;
        return (args, next);
    }

    /// <summary>
    /// Returns the offset just past the bracket that closes the one at start, or -1 if none does.
    /// Each opener pushes its closer onto a stack, and runs in ' or " quotes with backslash escapes
    /// are skipped. Closers that don't match the top are ignored. For "[1, {a: 2}]" at offset 0 it
    /// returns 11.
    /// </summary>
    private static int Balanced(string source, int start)
    {
        var close = new Dictionary<char,char>{['['] = ']', ['{'] = '}'};
        var expected = new Stack<char>();
        expected.Push(close[source[start]]);
        var quote = '\0';
        for (var i = start + 1; i < source.Length; i++)
        {
            var c = source[i];
            if (quote != 0)
            {
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c == '"' || c == '\'') quote = c;
            else if (close.TryGetValue(c, out var mate)) expected.Push(mate);
            else if (expected.Count > 0 && c == expected.Peek())
            {
                expected.Pop();
                if (expected.Count == 0) return i + 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Cuts the line at the first // that lies outside double quotes, {{ }} templates and [ ] or {
    /// } brackets, so a // inside strings or values survives. The loop stops one short of the end
    /// because every test peeks at the next character.
    /// </summary>
    private static string StripComment(string source)
    {
        var inQuote = false;
        var block = 0;
        var nested = 0;
        for (var i = 0; i < source.Length - 1; i++)
        {
            var c = source[i];
            if (c == '"') inQuote = !inQuote;
            else if (!inQuote && c == '{' && source[i + 1] == '{') { block++; i++; }
            else if (!inQuote && block > 0 && c == '}' && source[i + 1] == '}') { block--; i++; }
            else if (!inQuote && block == 0 && (c == '[' || c == '{')) nested++;
            else if (!inQuote && block == 0 && (c == ']' || c == '}')) nested = Math.Max(0, nested - 1);
            else if (!inQuote && block == 0 && nested == 0 && c == '/' && source[i + 1] == '/') return source[..i];
        }
        return source;
    }

    /// <summary>
    /// Recognizes "Name: speech" lines. The text before the first colon must be non-empty, have no
    /// whitespace, '{' or '[', and not be a reserved subject. Otherwise it returns null and the
    /// line is parsed as a statement, so "Camera: x" gives null.
    /// </summary>
    private static (string Subject, string Speech)? Dialogue(string source)
    {
        var colon = source.IndexOf(':');
        if (colon <= 0) return null;
        var subject = source[..colon];
        if (subject.Any(char.IsWhiteSpace) || subject.IndexOfAny(['{', '[']) >= 0 || DramaGrammar.Reserved.Contains(subject)) return null;
        return (subject, source[(colon + 1)..].TrimStart());
    }

    /// <summary>
    /// Returns the leading run of non-whitespace, or empty if the string starts with whitespace.
    /// </summary>
    private static string Head(string source)
    {
        var i = 0;
        for (; i < source.Length && !char.IsWhiteSpace(source[i]); i++) {}
        return source[..i];
    }

    /// <summary>
    /// Removes one surrounding pair of double quotes after trimming. A lone '"' or unbalanced text
    /// comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string Unquote(string source)
    {
        source = source.Trim();
        return source.Length >= 2 && source.StartsWith("\"") && source.EndsWith("\"") ? source[1..^1] : source;
    }

    /// <summary>
    /// Ordinal substring test at an offset that returns false instead of throwing when value would
    /// run past the end.
    /// </summary>
    private static bool Starts(string source, int at, string value)
    {
        return at + value.Length <= source.Length && string.Compare(source, at, value, 0, value.Length, StringComparison.Ordinal) == 0;
    }

    /// <summary>
    /// Offset of the next '\n' at or after at, or the source length when none remains.
    /// </summary>
    private static int EndOfLine(string source, int at)
    {
        var i = source.IndexOf('\n', at);
        return i < 0 ? source.Length : i;
    }
}
