/*
 * Turns an expression body into an Expr tree by precedence climbing, returning null on malformed
 * input instead of throwing. Parse drops space tokens and hands the rest to a Walk, which keeps a
 * read position and a step budget over the token list. ParseExpr reads a prefix through
 * ParsePrefix, then folds binary operators and the ternary while their precedence is at least its
 * minimum. ParsePrefix handles literals, groups, list and map literals, unary operators and calls,
 * and passes each to ParsePostfix for member, index and dotted-call suffixes.
 */
using System.Globalization;

namespace Cel;

/// An expression tree: a literal, a variable, or an operation whose `Name` is
/// its function (`add`, `index`, `list`…). Member names are string literals.
public abstract class Expr;
public sealed class LiteralExpr : Expr { public LiteralExpr(CelValue value) { Value = value; } public CelValue Value { get; } }
public sealed class VariableExpr : Expr { public VariableExpr(string name) { Name = name; } public string Name { get; } }
/// <summary>
/// Args hold the operands in order: two for a binary operator, one for unary, three for ternary
/// (condition, then, else), alternating key and value for map, and the call arguments otherwise.
/// </summary>
public sealed class OperationExpr : Expr
{
    public OperationExpr(string name, IReadOnlyList<Expr> args) { Name = name; Args = args; }
    public string Name { get; }
    public IReadOnlyList<Expr> Args { get; }
}

/// Precedence-driven parser for a record's `{{ ... }}` body.
///
/// A host function name can itself contain dots (`string.lower`, `list.last`),
/// and input too deeply nested is rejected instead of overflowing the stack.
public static class Parser
{
    /// <summary>
    /// Prec is a binding strength where higher binds tighter; Right asks for right association,
    /// which no operator here sets; Alias is the operation name stored in the tree.
    /// </summary>
    private sealed class OpInfo { public OpInfo(int prec, bool right, string alias) { Prec = prec; Right = right; Alias = alias; } public int Prec { get; } public bool Right { get; } public string Alias { get; } }

    /// <summary>
    /// Operation names whose operands the evaluator handles itself rather than receiving them
    /// pre-evaluated.
    /// </summary>
    private static readonly HashSet<string> Structural = new(StringComparer.Ordinal)
        { "ternary", "list", "map", "member", "index" };

    /// <summary>
    /// Keyed by operator text as rebuilt from at most two one-character punctuation tokens. From
    /// loosest to tightest: || then &amp;&amp; then equality then ordering then + and - then *, /
    /// and %; unary operators bind at 14 and the ternary at 1, below all of them.
    /// </summary>
    private static readonly Dictionary<string, OpInfo> BinOps = new()
    {
        ["||"] = new(3, false, "or"),
        ["&&"] = new(4, false, "and"),
        ["=="] = new(8, false, "eq"),
        ["!="] = new(8, false, "neq"),
        ["<"] = new(9, false, "lt"),
        [">"] = new(9, false, "gt"),
        ["<="] = new(9, false, "lte"),
        [">="] = new(9, false, "gte"),
        ["+"] = new(11, false, "add"),
        ["-"] = new(11, false, "sub"),
        ["*"] = new(12, false, "mul"),
        ["/"] = new(12, false, "div"),
        ["%"] = new(12, false, "mod"),
    };
    private static readonly Dictionary<string, string> UnaryOps = new() { ["-"] = "negate", ["!"] = "not" };
    private const int UnaryPrec = 14;
    private const int TernaryPrec = 1;

    /// <summary>
    /// True when name is a structural operation or the alias of a binary or unary operator, such as
    /// add or negate, but not for a plain host function name such as string.lower.
    /// </summary>
    public static bool IsOperation(string name) =>
        Structural.Contains(name) || BinOps.Values.Any(op => op.Alias == name) || UnaryOps.ContainsValue(name);

    /// Returns null when the input is malformed. An empty expression is a null
    /// literal.
    public static Expr? Parse(string source)
    {
        // Whitespace-only source leaves no tokens once space tokens are removed, so it also yields
        // the null literal.
        var tokens = Tokenizer.Tokenize(source).Where(token => token.Type != TokenType.Space).ToList();
        if (tokens.Count == 0)
        {
            return new LiteralExpr(CelValue.Null);
        }

        var walk = new Walk(tokens);
        return walk.Parse();
    }

    private sealed class Walk
    {
        private readonly IReadOnlyList<Token> _tokens;
        private int _pos;
        private int _steps;

        public Walk(IReadOnlyList<Token> tokens)
        {
            _tokens = tokens;
            // The step budget grows with the input: 5 tokens allow 28 Guard calls. Each ParseExpr
            // call, each of its loop turns and each ParsePrefix call spends one, so deep nesting
            // or long chains run out and the parse returns null before the stack can overflow.
            _steps = tokens.Count * 4 + 8;
        }

        public Expr? Parse()
        {
            var expr = ParseExpr(0);
            if (expr == null)
            {
                return null;
            }

            // Leftover tokens mean the input was not one expression, as in a b.
            if (_pos != _tokens.Count)
            {
                return null;
            }

            return expr;
        }

        private Token? Peek(int offset)
        {
            var index = _pos + offset;
            return index >= 0 && index < _tokens.Count ? _tokens[index] : null;
        }

        private Token? Advance()
        {
            if (_pos >= _tokens.Count)
            {
                return null;
            }

            var token = _tokens[_pos];
            _pos++;
            return token;
        }

        private bool Guard()
        {
            _steps--;
            return _steps >= 0;
        }

        private Expr? ParseExpr(int minPrec)
        {
            if (!Guard())
            {
                return null;
            }

            var left = ParsePrefix();
            if (left == null)
            {
                return null;
            }

            while (true)
            {
                if (!Guard())
                {
                    return null;
                }

                var op = PeekOp();
                if (op != null)
                {
                    var info = GetOpInfo(op);
                    // An operator weaker than minPrec belongs to an outer call, so the loop stops
                    // and leaves it unread.
                    if (info == null || info.Prec < minPrec)
                    {
                        break;
                    }

                    ConsumeOp(op);
                    var before = _pos;
                    // Left association comes from parsing the right side one level tighter: in 1 *
                    // 2 * 3 the right operand stops before the second *, so the result is
                    // mul(mul(1, 2), 3).
                    var right = ParseExpr(info.Right ? info.Prec : info.Prec + 1);
                    // An operator with nothing after it must not leave the rest of
                    // the expression as its operand.
                    if (right == null || _pos == before)
                    {
                        return null;
                    }

                    left = new OperationExpr(info.Alias, new[] { left, right });
                    continue;
                }

                var qToken = Peek(0);
                // The ternary sits below every binary operator, so a || b ? c : d tests a || b.
                if (qToken != null && qToken.Type == TokenType.Punctuation && qToken.Value == "?" && TernaryPrec >= minPrec)
                {
                    Advance();
                    // The middle part may be any expression, including another ternary, because
                    // the colon delimits it.
                    var consequent = ParseExpr(0);
                    if (consequent == null)
                    {
                        return null;
                    }

                    if (!Expect(":"))
                    {
                        return null;
                    }

                    // Parsing the else part at the ternary level lets it absorb a further ?, so a
                    // ? b : c ? d : e nests to the right.
                    var alternate = ParseExpr(TernaryPrec);
                    if (alternate == null)
                    {
                        return null;
                    }

                    left = new OperationExpr("ternary", new[] { left, consequent, alternate });
                    continue;
                }

                break;
            }

            return left;
        }

        private Expr? ParsePrefix()
        {
            if (!Guard())
            {
                return null;
            }

            var token = Peek(0);
            if (token == null)
            {
                return null;
            }

            if (token.Type == TokenType.Punctuation)
            {
                if (UnaryOps.TryGetValue(token.Value, out var unaryAlias))
                {
                    Advance();
                    // The operand is read at unary strength, so -a * b negates only a, while !x.y
                    // applies not to the member read.
                    var value = ParseExpr(UnaryPrec);
                    return value == null ? null : ParsePostfix(new OperationExpr(unaryAlias, new[] { value }));
                }

                if (token.Value == "(")
                {
                    Advance();
                    var inner = ParseExpr(0);
                    if (inner == null || !Expect(")"))
                    {
                        return null;
                    }

                    return ParsePostfix(inner);
                }

                if (token.Value == "[")
                {
                    Advance();
                    // An empty [] gives an empty list, and ParseList accepts a trailing comma.
                    var args = ParseList("]");
                    return args == null ? null : ParsePostfix(new OperationExpr("list", args));
                }

                if (token.Value == "{")
                {
                    Advance();
                    var args = new List<Expr>();
                    while (Peek(0) != null && Peek(0)!.Value != "}")
                    {
                        // A key is any single token taken by its text, so {a: 1}, {"a": 1} and {1:
                        // 1} all store a string key; a quoted key uses its unescaped text.
                        var key = Advance();
                        if (key == null)
                        {
                            return null;
                        }

                        if (!Expect(":"))
                        {
                            return null;
                        }

                        var value = ParseExpr(0);
                        if (value == null)
                        {
                            return null;
                        }

                        args.Add(new LiteralExpr(CelValue.FromString(key.Value)));
                        args.Add(value);
                        // A comma lets another pair follow, and a trailing one before } is
                        // accepted; anything else after a value fails.
                        if (Peek(0) != null && Peek(0)!.Value == ",")
                        {
                            Advance();
                        }
                        else if (Peek(0) != null && Peek(0)!.Value != "}")
                        {
                            return null;
                        }
                    }

                    if (!Expect("}"))
                    {
                        return null;
                    }

                    return ParsePostfix(new OperationExpr("map", args));
                }

                // e.g. `.` (dot) or `..hello`.
                return null;
            }

            if (token.Type == TokenType.Number)
            {
                Advance();
                var number = ParseNumber(token.Value);
                return number != null ? ParsePostfix(new LiteralExpr(CelValue.FromNumber(number.Value))) : null;
            }

            if (token.Type == TokenType.Quote)
            {
                Advance();
                return ParsePostfix(new LiteralExpr(CelValue.FromString(token.Value)));
            }

            if (token.Type == TokenType.Word)
            {
                Advance();
                // Only the keywords compare case-insensitively, so TRUE is true while call and
                // variable names keep their case. These keyword literals are returned without
                // postfix parsing.
                var lower = token.Value.ToLowerInvariant();
                if (lower == "true")
                {
                    return new LiteralExpr(CelValue.FromBool(true));
                }

                if (lower == "false")
                {
                    return new LiteralExpr(CelValue.FromBool(false));
                }

                if (lower == "null")
                {
                    return new LiteralExpr(CelValue.Null);
                }

                if (Peek(0) != null && Peek(0)!.Value == "(")
                {
                    Advance();
                    var args = ParseList(")");
                    // The call keeps its name as written, so add(1, 2) builds the same node as 1 +
                    // 2.
                    return args == null ? null : ParsePostfix(new OperationExpr(token.Value, args));
                }

                return ParsePostfix(new VariableExpr(token.Value));
            }

            // Anything else, a template included, is malformed input.
            return null;
        }

        private IReadOnlyList<Expr>? ParseList(string close)
        {
            var args = new List<Expr>();
            // The loop stops at close without needing a comma first, so a trailing comma is
            // allowed; a missing close makes Expect fail.
            while (Peek(0) != null && Peek(0)!.Value != close)
            {
                var arg = ParseExpr(0);
                if (arg == null)
                {
                    return null;
                }

                args.Add(arg);
                if (Peek(0) != null && Peek(0)!.Value == ",")
                {
                    Advance();
                }
                else if (Peek(0) != null && Peek(0)!.Value != close)
                {
                    return null;
                }
            }

            if (!Expect(close))
            {
                return null;
            }

            return args;
        }

        private Expr? ParsePostfix(Expr baseExpr)
        {
            Expr expr = baseExpr;
            while (true)
            {
                var token = Peek(0);
                // Suffixes chain left to right, so a.b[0].c wraps as member(index(member(a, b),
                // 0), c).
                if (token != null && token.Type == TokenType.Punctuation && token.Value == "[")
                {
                    Advance();
                    var index = ParseExpr(0);
                    if (index == null || !Expect("]"))
                    {
                        return null;
                    }

                    expr = new OperationExpr("index", new[] { expr, index });
                }
                else if (token != null && token.Type == TokenType.Punctuation && token.Value == ".")
                {
                    Advance();
                    var word = Advance();
                    if (word == null || word.Type != TokenType.Word)
                    {
                        return null;
                    }

                    // A variable followed by `.name(` is a dotted host function
                    // such as `string.lower`.
                    if (expr is VariableExpr variable && Peek(0) != null && Peek(0)!.Value == "(")
                    {
                        Advance();
                        var args = ParseList(")");
                        if (args == null)
                        {
                            return null;
                        }

                        // Only a bare variable can start a dotted call, so list.last(xs) becomes
                        // the operation list.last, while in a.b.c(x) the c becomes a member read
                        // and the ( is left for the caller.
                        expr = new OperationExpr(variable.Name + "." + word.Value, args);
                    }
                    else
                    {
                        foreach (var part in word.Value.Split('.'))
                        {
                            expr = new OperationExpr("member", new[] { expr, new LiteralExpr(CelValue.FromString(part)) });
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            return expr;
        }

        private string? PeekOp()
        {
            var token = Peek(0);
            if (token == null || token.Type != TokenType.Punctuation)
            {
                return null;
            }

            var second = Peek(1);
            // The tokenizer emits punctuation one character at a time, so two-character operators
            // are rebuilt here from adjacent tokens, trying the pair before the single character.
            // Spaces are gone by now, so < = also reads as <=.
            var candidate = string.Concat(token.Value, second != null && second.Type == TokenType.Punctuation ? second.Value : "");
            if (BinOps.ContainsKey(candidate))
            {
                return candidate;
            }

            return BinOps.ContainsKey(token.Value) ? token.Value : null;
        }

        private static OpInfo? GetOpInfo(string op) => BinOps.TryGetValue(op, out var info) ? info : null;

        private void ConsumeOp(string op)
        {
            // One token per character, which holds because every punctuation token is a single
            // character.
            for (var i = 0; i < op.Length; i++)
            {
                Advance();
            }
        }

        private bool Expect(string value)
        {
            // The token is consumed even on a mismatch; callers then return null, so the position
            // no longer matters.
            var token = Advance();
            return token != null && token.Value == value;
        }

        private static double? ParseNumber(string value)
        {
            if (value.StartsWith("0x", StringComparison.Ordinal) || value.StartsWith("-0x", StringComparison.Ordinal))
            {
                var negative = value.StartsWith("-0x", StringComparison.Ordinal);
                // A hex literal must fit a long, and the sign is applied afterwards, so -0x10
                // gives -16.
                if (!long.TryParse(negative ? value[3..] : value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
                {
                    return null;
                }

                return negative ? -parsed : parsed;
            }

            // A decimal that overflows, such as 1e999, parses as infinity and is rejected, which
            // makes the whole parse fail.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && double.IsFinite(result) ? result : null;
        }
    }
}
