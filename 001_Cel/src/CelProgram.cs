/*
 * Compiles expression text and templates into checked trees before use, then evaluates or renders
 * them against a scope of values. CelProgram wraps one parsed and type-checked expression.
 * TemplateProgram splits a template by recursive descent: Read collects a body until it meets a
 * token that an enclosing block is waiting for, and If and Pick consume their own blocks and
 * return the offset where reading resumes. After the whole tree is read, pick regions that share a
 * name are merged into one opt list. Render then walks the segment tree, evaluates guards and
 * expressions with the same function registry, and draws from a caller-supplied entropy function
 * for unordered picks.
 */
namespace Cel;

/// <summary>
/// An immutable pairing of trimmed source, parsed tree and inferred type; the constructor is
/// private, so instances come only from Compile or Empty.
/// </summary>
public sealed class CelProgram
{
    /// <summary>An expression that compiled to nothing.</summary>
    public static CelProgram Empty { get; } = new("", new LiteralExpr(CelValue.Null), CelType.Null);

    private CelProgram(string source, Expr ast, CelType type)
    {
        Source = source;
        Ast = ast;
        Type = type;
    }

    public string Source { get; }
    public Expr Ast { get; }
    public CelType Type { get; }

    /// <summary>Parse and check. The empty expression compiles to <see cref="Empty"/> and
    /// costs nothing — "no guard" is the common case, not an error.</summary>
    public static CelProgram? Compile(string source, ScopeProfile scope, FunctionRegistry functions,
        CelType expected, out string? error)
    {
        // Cleared first so every return path leaves error defined; only the parse and check
        // failures set it.
        error = null;
        // A null or whitespace-only source becomes empty, so "   " compiles to Empty just as ""
        // does; otherwise the trimmed text is what Source keeps.
        var p = source?.Trim() ?? "";
        // Empty is returned without a type check, so an empty guard is allowed even where expected
        // is Bool, although Empty's own type is null.
        if (p.Length == 0) return Empty;
        var ast = Parser.Parse(p);
        // A null tree means the parser rejected the text; no program is returned, and the message
        // quotes the trimmed source.
        if (ast == null) { error = "does not parse: " + p; return null; }
        // The checker reports the first problem and also infers the result type, which becomes
        // Type; expected only gates acceptance, so an expression compiled against Dyn still keeps
        // its specific inferred type.
        error = Checker.Check(ast, scope, functions, expected, out var type);
        return error == null ? new CelProgram(p, ast, type) : null;
    }

    /// <summary>
    /// Source is empty only for Empty, so this returns null without building an Evaluator; every
    /// other program gets a fresh Evaluator bound to this call's scope and registry.
    /// </summary>
    public CelValue Run(IReadOnlyDictionary<string, CelValue> scope, FunctionRegistry functions)
        => Source.Length == 0 ? CelValue.Null : new Evaluator(scope, functions).Evaluate(Ast);
}

/// <summary>
/// <c>{{expr}}</c>, <c>{{#if …}}/{{elseif …}}/{{else}}/{{/if}}</c>, and
/// <c>{{#pick name}}</c> / <c>{{#first name}}</c> blocks of
/// <c>{{#opt …}}…{{/opt}}</c>. Blocks nest.
///
/// The whole tree is parsed and checked when the template is compiled, so a
/// broken tree fails before it has said anything.
/// </summary>
public sealed class TemplateProgram
{
    /// <summary>
    /// Shared result for a null or empty template; having no segments, it renders as its empty
    /// Source.
    /// </summary>
    public static TemplateProgram Empty { get; } = new("", Array.Empty<Segment>());

    /// <summary>Every compiled expression and guard in the template, in text order.</summary>
    public IEnumerable<CelProgram> Programs() => Walk(_segments);

    /// <summary>
    /// Depth-first: a segment's own program, then for each opt or branch its guard before the
    /// programs in its body. After merging, a named group's opts are walked under its first region,
    /// and later regions of that name yield nothing because their opt lists were emptied.
    /// </summary>
    private static IEnumerable<CelProgram> Walk(IReadOnlyList<Segment> segments)
    {
        foreach (var segment in segments)
        {
            if (segment.Program != null) yield return segment.Program;
            if (segment.Opts != null)
                foreach (var opt in segment.Opts)
                {
                    if (opt.When != null) yield return opt.When;
                    foreach (var nested in Walk(opt.Body)) yield return nested;
                }
            if (segment.Branches != null)
                foreach (var branch in segment.Branches)
                {
                    if (branch.When != null) yield return branch.When;
                    foreach (var nested in Walk(branch.Body)) yield return nested;
                }
        }
    }

    private TemplateProgram(string source, IReadOnlyList<Segment> segments)
    {
        Source = source;
        _segments = segments;
    }

    /// <summary>
    /// Top-level segments; the pick segments in this tree hold mutable opt lists that MergeNamed
    /// rearranges once, before construction.
    /// </summary>
    private readonly IReadOnlyList<Segment> _segments;

    public string Source { get; }

    /// <summary>Every expression, every <c>#if</c> guard, and every <c>#opt</c> condition
    /// compiles against the one profile — a bad member name or a wrong-typed
    /// condition is a save-time error, not an undefined-variable shrug at render.</summary>
    public static TemplateProgram? Compile(string source, ScopeProfile scope,
        FunctionRegistry functions, out string? error)
    {
        error = null;
        // Null and "" share Empty; unlike CelProgram, nothing is trimmed here, so "  " becomes a
        // single literal segment.
        if (string.IsNullOrEmpty(source)) return Empty;
        // Read stops early only at a closing or continuation token, leaving end at that token;
        // otherwise end stays at source.Length.
        var segments = Read(source, 0, source.Length, scope, functions, out error, out var end);
        if (error != null) return null;
        // A stray {{/if}}, {{else}}, {{/opt}} or the like has no enclosing block waiting for it,
        // so it ends the top-level read early; for example "a{{/if}}" stops at 1 and reports
        // unexpected {{/if}} at 1.
        if (end != source.Length)
        {
            error = "unexpected {{" + TemplateReader.ReadToken(source, end)?.Body.Trim()
                + "}} at " + end;
            return null;
        }
        // Merging runs only after the whole tree is read, so regions of one group can sit anywhere
        // in the template.
        error = MergeNamed(segments);
        return error == null ? new TemplateProgram(source, segments) : null;
    }

    // Two regions sharing a name are ONE group: the later region's opts are
    // merged into the first. A name cannot be a {{#pick}} in one place and a
    // {{#first}} in another.
    private static string? MergeNamed(IReadOnlyList<Segment> segments)
    {
        // Pick segments in text order, outer before inner, so the first region of each name is the
        // one the others merge into.
        var picks = new List<Segment>();
        Collect(segments, picks);
        var named = new Dictionary<string, Segment>(StringComparer.Ordinal);
        foreach (var pick in picks)
        {
            // Unnamed picks never merge; each stays its own separate draw.
            if (pick.Name.Length == 0) continue;
            if (!named.TryGetValue(pick.Name, out var into)) { named[pick.Name] = pick; continue; }
            if (into.Ordered != pick.Ordered)
                return "group '" + pick.Name + "' is declared as both {{#pick}} and {{#first}}";
            // Moves the later region's opts into the first region's list; Adopt decides whether
            // they go in front or at the end.
            into.Adopt(pick);
        }
        return null;
    }

    /// <summary>
    /// Descends into opt bodies and if-branch bodies; literal and expression segments hold nothing
    /// to collect.
    /// </summary>
    private static void Collect(IReadOnlyList<Segment> segments, List<Segment> picks)
    {
        foreach (var segment in segments)
        {
            if (segment.Opts != null)
            {
                picks.Add(segment);
                foreach (var opt in segment.Opts) Collect(opt.Body, picks);
            }
            if (segment.Branches != null)
                foreach (var branch in segment.Branches) Collect(branch.Body, picks);
        }
    }

    /// <summary>The whole body, however many levels deep, or to the next token the
    /// caller is waiting for.</summary>
    private static IReadOnlyList<Segment> Read(string text, int from, int stop,
        ScopeProfile scope, FunctionRegistry functions, out string? error, out int end)
    {
        error = null;
        // The default means the body ran out of text without meeting a token that a caller waits
        // for.
        end = stop;
        var segments = new List<Segment>();
        int cursor = from;
        while (cursor < stop)
        {
            // Only the two-character opener starts a token; a single brace is plain text.
            int at = text.IndexOf("{{", cursor, StringComparison.Ordinal);
            if (at < 0 || at >= stop)
            {
                if (cursor < stop) segments.Add(Segment.Literal(text[cursor..stop]));
                return segments;
            }
            if (at > cursor) segments.Add(Segment.Literal(text[cursor..at]));
            var token = TemplateReader.ReadToken(text, at);
            // The null result is never used, because every caller tests error first and returns.
            if (token == null) { error = "unclosed {{ }} at " + at; return null!; }

            string body = token.Body.Trim();
            // These tokens belong to an enclosing If or Pick, so the body ends here without
            // consuming them, and end = at lets the caller re-read the token. Because #opt is in
            // the list, an {{#opt}} placed directly in an opt body ends that body, and the
            // caller's {{/opt}} check then fails.
            if (body == "/if" || body == "else" || body.StartsWith("elseif ", StringComparison.Ordinal)
                || body == "/pick" || body == "/first" || body == "/opt" || Marks(body, "#opt"))
            {
                end = at;
                return segments;
            }
            else if (body.StartsWith("#if ", StringComparison.Ordinal))
            {
                // If re-reads the #if token at offset at and returns rejoin just past its {{/if}},
                // where this body resumes.
                var block = If(text, at, stop, scope, functions, out error, out var rejoin);
                if (error != null) return null!;
                segments.Add(block);
                cursor = rejoin;
            }
            else if (Marks(body, "#pick") || Marks(body, "#first"))
            {
                // One routine handles both forms; the flag selects the markers and makes the block
                // an ordered ladder.
                var block = Pick(text, at, stop, scope, functions, Marks(body, "#first"),
                    out error, out var rejoin);
                if (error != null) return null!;
                segments.Add(block);
                cursor = rejoin;
            }
            else
            {
                // Any other token is an expression of any type; "{{ }}" trims to empty and
                // compiles to CelProgram.Empty, which evaluates to a null value.
                var program = CelProgram.Compile(body, scope, functions, CelType.Dyn, out error);
                if (error != null) return null!;
                segments.Add(Segment.Expression(program!));
                cursor = token.End;
            }
        }
        // Reached when a token or block ends exactly at stop, so the loop ends with no trailing
        // literal.
        return segments;
    }

    /// <summary>Reads the branches of one <c>{{#if}}</c> block through its
    /// <c>{{/if}}</c>.</summary>
    private static Segment If(string text, int start, int stop,
        ScopeProfile scope, FunctionRegistry functions, out string? error, out int after)
    {
        error = null;
        after = stop;
        var branches = new List<Branch>();
        int cursor = start;
        while (true)
        {
            // The first pass reads the #if token itself; later passes read the {{elseif}} or
            // {{else}} that stopped the previous branch's body.
            var opening = TemplateReader.ReadToken(text, cursor);
            if (opening == null) { error = "unclosed {{ }} at " + cursor; return null!; }

            string open = opening.Body.Trim();
            // A branch with no guard is an {{else}}, so any token that reopens the loop after it
            // is refused; {{#if a}}x{{else}}y{{elseif b}}z{{/if}} fails at the elseif.
            if (branches.Count > 0 && branches[^1].When == null)
            {
                error = "{{" + open + "}} follows {{else}} in the block at " + start;
                return null!;
            }
            CelProgram? guard = null;
            if (open.StartsWith("#if ", StringComparison.Ordinal) || open.StartsWith("elseif ", StringComparison.Ordinal))
            {
                // Slices off "#if " (4 characters) or "elseif " (7 characters); the rest must type
                // as bool or dyn, so a string or null guard fails at compile time.
                guard = CelProgram.Compile(open.StartsWith("#if ", StringComparison.Ordinal) ? open[4..] : open[7..],
                    scope, functions, CelType.Bool, out error);
                if (error != null) return null!;
            }
            else if (open != "else")
            {
                // Only #if, elseif and else open a branch, so another stop token that ended the
                // body, such as {{/pick}}, is reported here.
                error = "expected {{elseif}}, {{else}}, or {{/if}}, found {{" + open + "}}";
                return null!;
            }

            // at is where the branch body stopped: the next continuation or closing token, or stop
            // if the text ran out.
            var body = Read(text, opening.End, stop, scope, functions, out error, out var at);
            if (error != null) return null!;
            branches.Add(new Branch(guard, body));

            var closing = TemplateReader.ReadToken(text, at);
            // A null token here means the body reached the end of the text with no closing token.
            if (closing == null)
            {
                error = "missing {{/if}} for the block at " + start;
                return null!;
            }
            // Any other token loops back, and the checks at the top decide whether it is a valid
            // elseif or else.
            if (closing.Body.Trim() == "/if")
            {
                after = closing.End;
                return Segment.Conditional(branches);
            }
            cursor = at;   // an {{elseif/else}} opens the next branch
        }
    }

    /// <summary>{{#pick}} draws one of its eligible opts; {{#first}} takes the first
    /// opt whose condition holds. A {{#first}} needs a name, and each of its opts
    /// needs a condition. Only <c>{{#opt}}</c> blocks may sit inside either.</summary>
    private static Segment Pick(string text, int start, int stop, ScopeProfile scope,
        FunctionRegistry functions, bool ordered, out string? error, out int after)
    {
        error = null;
        after = stop;
        string open = ordered ? "#first" : "#pick";
        string close = ordered ? "/first" : "/pick";
        // The null-forgiving read is sound because Read already parsed this same token at start.
        var named = TemplateReader.ReadToken(text, start)!;
        string chosen = named.Body.Trim();
        // Whatever follows the marker is the name, trimmed: "#pick  greet" gives "greet", and a
        // bare "#pick" gives "".
        string name = chosen.Length > open.Length ? chosen[open.Length..].Trim() : "";
        // A name with an inner space such as "a b" fails NameOk, so extra words are refused rather
        // than ignored.
        if (name.Length > 0 && !NameOk(name))
        {
            error = "{{" + open + "}} takes one word as its name at " + start;
            return null!;
        }
        if (ordered && name.Length == 0)
        {
            error = "{{#first}} needs a name at " + start
                + " — an unnamed ladder is {{#if}}/{{elseif}}";
            return null!;
        }
        var opts = new List<Opt>();
        int cursor = named.End;
        while (true)
        {
            int next = text.IndexOf("{{", cursor, StringComparison.Ordinal);
            // No further token before stop means the close marker never came.
            if (next < 0 || next >= stop)
            {
                error = "missing {{" + close + "}} for the block at " + start;
                return null!;
            }
            // Between opts only whitespace may appear, since a pick writes nothing but its chosen
            // opt.
            if (text.AsSpan(cursor, next - cursor).Trim().Length > 0)
            {
                error = "text inside {{" + open + "}} belongs in a {{#opt}}";
                return null!;
            }
            var opening = TemplateReader.ReadToken(text, next);
            if (opening == null) { error = "unclosed {{ }} at " + next; return null!; }
            string body = opening.Body.Trim();
            if (body == close)
            {
                // A pick must hold at least one opt when its close marker arrives.
                if (opts.Count == 0)
                {
                    error = "{{" + open + "}} holds no {{#opt}}";
                    return null!;
                }
                after = opening.End;
                return Segment.Pick(opts, name, ordered);
            }
            if (!Marks(body, "#opt"))
            {
                error = "expected {{#opt}} or {{" + close + "}}, found {{" + body + "}}";
                return null!;
            }
            CelProgram? guard = null;
            // Marks already required "#opt" alone or "#opt " plus more, so a longer body carries a
            // condition. The slice keeps the leading space, which Compile trims: "#opt x > 1"
            // compiles " x > 1" as bool.
            if (body.Length > "#opt".Length)
            {
                guard = CelProgram.Compile(body["#opt".Length..], scope, functions,
                    CelType.Bool, out error);
                if (error != null) return null!;
            }
            // An unconditional opt in a ladder silences every opt below it,
            // so it is refused where it parses, not discovered where it fires.
            else if (ordered)
            {
                error = "an opt in {{#first " + name + "}} needs a condition at " + next
                    + " — an always-eligible opt silences every opt below it, "
                    + "including a later layer's";
                return null!;
            }
            // The opt body is read as a full body, so it may hold expressions, #if blocks and
            // nested picks; it stops at {{/opt}} or any other stop token.
            var optBody = Read(text, opening.End, stop, scope, functions, out error, out var at);
            if (error != null) return null!;
            var closing = TemplateReader.ReadToken(text, at);
            // The body must end exactly at {{/opt}}; stopping at {{/pick}}, at another {{#opt}} or
            // at the end of text all report the opt as unclosed.
            if (closing == null || closing.Body.Trim() != "/opt")
            {
                error = "missing {{/opt}} for the opt at " + next;
                return null!;
            }
            opts.Add(new Opt(guard, optBody));
            cursor = closing.End;
        }
    }

    /// <summary>
    /// The marker alone or followed by a space, so "#optional" does not count as "#opt" while "#opt
    /// x" does.
    /// </summary>
    private static bool Marks(string body, string marker)
        => body == marker || body.StartsWith(marker + " ", StringComparison.Ordinal);

    /// <summary>A group name: one word of letters, digits and underscores that does
    /// not start with a digit.</summary>
    private static bool NameOk(string name)
    {
        // Pick calls this only for a non-empty name, so name[0] exists; char.IsLetterOrDigit also
        // admits non-ASCII letters and digits.
        if (char.IsDigit(name[0])) return false;
        foreach (char ch in name)
            if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
        return true;
    }

    public string Render(IReadOnlyDictionary<string, CelValue> scope, FunctionRegistry functions,
        Func<double>? entropy = null)
    {
        // A non-empty compiled template always has at least one segment, so only Empty takes this
        // path and returns its empty Source.
        if (_segments.Count == 0) return Source;
        var sb = new System.Text.StringBuilder();
        Write(sb, _segments, scope, functions, entropy);
        return sb.ToString();
    }

    /// <param name="entropy">Drawn from once for each {{#pick}} with an eligible opt,
    /// in text order. Null means there is no number to supply, and a
    /// {{#pick}} is refused rather than guessed.</param>
    private static void Write(System.Text.StringBuilder sb, IReadOnlyList<Segment> segments,
        IReadOnlyDictionary<string, CelValue> scope, FunctionRegistry functions, Func<double>? entropy)
    {
        foreach (var segment in segments)
        {
            if (segment.Text != null) sb.Append(segment.Text);
            else if (segment.Opts != null && segment.Ordered)
            {
                // An ordered pick is a ladder, resolved in full — and the walk
                // STOPS at the first opt whose condition holds.
                foreach (var opt in segment.Opts)
                {
                    // Adopt put any later region's opts in front, so they are tried before the
                    // first region's own; the first true guard wins, and when none holds the block
                    // writes nothing.
                    if (opt.When == null || Cast.ToBoolean(opt.When.Run(scope, functions)))
                    {
                        Write(sb, opt.Body, scope, functions, entropy);
                        break;
                    }
                }
            }
            else if (segment.Opts != null)
            {
                // The check runs before eligibility, so with no entropy any unordered pick that is
                // reached throws, even one whose opts all fail or were merged away.
                var roll = entropy ?? throw new InvalidOperationException("{{#pick}} outside a seeded render");
                var eligible = new List<Opt>();
                foreach (var opt in segment.Opts)
                    if (opt.When == null || Cast.ToBoolean(opt.When.Run(scope, functions))) eligible.Add(opt);
                // No eligible opt means nothing is written and no number is drawn.
                if (eligible.Count == 0) continue;
                // entropy must return a value in [0, 1) to keep the index in range: 0.7 with 3
                // eligible opts gives (int)2.1 = 2, the third. The chosen body may draw again for
                // nested picks.
                Write(sb, eligible[(int)(roll() * eligible.Count)].Body, scope, functions, entropy);
            }
            else if (segment.Branches == null) sb.Append(Cast.ToDisplayString(segment.Program!.Run(scope, functions)));
            else foreach (var branch in segment.Branches)
                if (branch.When == null || Cast.ToBoolean(branch.When.Run(scope, functions)))
                {
                    // The first branch whose guard holds, or an else, is written and the rest are
                    // skipped; when none holds, the block writes nothing.
                    Write(sb, branch.Body, scope, functions, entropy);
                    break;
                }
        }
    }

    /// <summary>
    /// Exactly one of Text, Program, Branches or Opts is set, by the factory that built the
    /// segment, and Write dispatches on which one it is.
    /// </summary>
    private sealed class Segment
    {
        public string? Text { get; }
        public CelProgram? Program { get; }
        public IReadOnlyList<Branch>? Branches { get; }
        /// <summary>
        /// A read-only view of the same list that Adopt mutates, so merges are visible through it.
        /// </summary>
        public IReadOnlyList<Opt>? Opts => _opts;
        // The group a pick's opts are merged under; empty when unnamed.
        public string Name { get; }
        public bool Ordered { get; }
        private readonly List<Opt>? _opts;

        public void Adopt(Segment other)
        {
            // An ordered ladder puts the later region's opts in front; an unordered pick appends
            // them and only grows the pool. First region [A, B] and later region [C] give [C, A,
            // B] for #first and [A, B, C] for #pick.
            if (Ordered) _opts!.InsertRange(0, other._opts!);
            else _opts!.AddRange(other._opts!);
            // Clearing leaves the later region with an empty list, not null, so it still
            // dispatches as a pick but has no opts.
            other._opts!.Clear();
        }

        private Segment(string? text, CelProgram? program, IReadOnlyList<Branch>? branches,
            List<Opt>? opts = null, string name = "", bool ordered = false)
        {
            Text = text; Program = program; Branches = branches;
            _opts = opts; Name = name; Ordered = ordered;
        }
        public static Segment Literal(string text) => new(text, null, null);
        public static Segment Expression(CelProgram program) => new(null, program, null);
        public static Segment Conditional(IReadOnlyList<Branch> branches) => new(null, null, branches);
        public static Segment Pick(List<Opt> opts, string name, bool ordered)
            => new(null, null, null, opts, name, ordered);
    }

    /// <summary>
    /// Guard is null for an unconditional opt, which Pick allows only in an unordered pick.
    /// </summary>
    private sealed class Opt
    {
        public Opt(CelProgram? when, IReadOnlyList<Segment> body) { When = when; Body = body; }
        public CelProgram? When { get; }
        public IReadOnlyList<Segment> Body { get; }
    }

    /// <summary>
    /// Guard is null for an {{else}} branch.
    /// </summary>
    private sealed class Branch
    {
        public Branch(CelProgram? when, IReadOnlyList<Segment> body) { When = when; Body = body; }
        public CelProgram? When { get; }
        public IReadOnlyList<Segment> Body { get; }
    }
}
