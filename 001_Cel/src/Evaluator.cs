/*
 * Evaluates a parsed expression tree against a fixed set of variables and a function registry,
 * returning a CelValue. Structural operations (ternary, and, or, list, map, member, index)
 * evaluate their own operands and so can skip some. Every other operation evaluates all its
 * arguments first, then tries the built-in arithmetic, comparison and not cases, and finally the
 * registry. Missing variables, keys and indexes read as null instead of failing, while an unknown
 * function name throws.
 */
namespace Cel;

/// Walks an expression tree. The tree is already validated, so the evaluator
/// needs no cost accounting of its own: the parser bounded it.
public sealed class Evaluator
{
    private readonly IReadOnlyDictionary<string, CelValue> _vars;
    private readonly FunctionRegistry _functions;

    public Evaluator(IReadOnlyDictionary<string, CelValue> vars, FunctionRegistry functions)
    {
        _vars = vars;
        _functions = functions;
    }

    /// <summary>
    /// Any Expr subtype other than these three evaluates to null.
    /// </summary>
    public CelValue Evaluate(Expr expr) => expr switch
    {
        LiteralExpr literal => literal.Value,
        VariableExpr variable => Read(variable.Name),
        OperationExpr op => EvaluateOperation(op),
        _ => CelValue.Null,
    };

    /// <summary>
    /// An unset variable is null, not an error, so a member read on it such as missing.x is null
    /// too.
    /// </summary>
    private CelValue Read(string name) => _vars.TryGetValue(name, out var value) ? value : CelValue.Null;

    private CelValue EvaluateOperation(OperationExpr op)
    {
        switch (op.Name)
        {
            // Only the chosen branch is evaluated.
            case "ternary":
                return Cast.ToBoolean(Evaluate(op.Args[0])) ? Evaluate(op.Args[1]) : Evaluate(op.Args[2]);
            // and and or return an operand, not a bool, and skip the right side when the left
            // decides: 0 && x gives 0 without evaluating x, and "" || "d" gives "d".
            case "and":
            {
                var left = Evaluate(op.Args[0]);
                return Cast.ToBoolean(left) ? Evaluate(op.Args[1]) : left;
            }
            case "or":
            {
                var left = Evaluate(op.Args[0]);
                return Cast.ToBoolean(left) ? left : Evaluate(op.Args[1]);
            }
            case "list":
                return EvalList(op.Args);
            case "map":
                return EvalMap(op.Args);
            case "member":
            // Member and index share one path, so a.b and a["b"] read the same value.
            case "index":
                return ReadMember(Evaluate(op.Args[0]), Evaluate(op.Args[1]));
            default:
                return EvalCall(op.Name, EvalArgs(op.Args));
        }
    }

    private CelValue EvalList(IReadOnlyList<Expr> args)
    {
        var list = new List<CelValue>(args.Count);
        foreach (var arg in args)
        {
            list.Add(Evaluate(arg));
        }

        return CelValue.FromList(list);
    }

    private CelValue EvalMap(IReadOnlyList<Expr> args)
    {
        var pairs = new List<KeyValuePair<string, CelValue>>(args.Count / 2);
        for (var i = 0; i < args.Count; i += 2)
        {
            var key = Evaluate(args[i]);
            // A non-string key drops its pair, and the paired value expression is then never
            // evaluated.
            if (key.Kind == CelKind.String)
            {
                pairs.Add(new KeyValuePair<string, CelValue>(key.String, Evaluate(args[i + 1])));
            }
        }

        return CelValue.FromMap(pairs);
    }

    private IReadOnlyList<CelValue> EvalArgs(IReadOnlyList<Expr> args)
    {
        var values = new List<CelValue>(args.Count);
        foreach (var arg in args)
        {
            values.Add(Evaluate(arg));
        }

        return values;
    }

    private CelValue EvalCall(string name, IReadOnlyList<CelValue> args)
    {
        // Built-in names are matched before the registry, so a registered function with one of
        // these names is not reached from here. Arithmetic coerces with Cast.ToNumber, so "2" +
        // "3" gives 5 rather than joined text.
        switch (name)
        {
            case "add": return CelValue.FromNumber(Num(args, 0) + Num(args, 1));
            case "sub": return CelValue.FromNumber(Num(args, 0) - Num(args, 1));
            case "mul": return CelValue.FromNumber(Num(args, 0) * Num(args, 1));
            // Division and modulo follow double arithmetic; a zero divisor gives infinity or NaN,
            // which CelValue.FromNumber refuses with an exception.
            case "div": return CelValue.FromNumber(Num(args, 0) / Num(args, 1));
            case "mod": return CelValue.FromNumber(Num(args, 0) % Num(args, 1));
            case "negate": return CelValue.FromNumber(-Num(args, 0));
            // Equality uses CelValue.Equals, while the four ordering comparisons coerce both sides
            // to numbers, so "abc" < "b" compares 0 with 0 and is false.
            case "eq": return CelValue.FromBool(args[0].Equals(args[1]));
            case "neq": return CelValue.FromBool(!args[0].Equals(args[1]));
            case "lt": return CelValue.FromBool(Num(args, 0) < Num(args, 1));
            case "gt": return CelValue.FromBool(Num(args, 0) > Num(args, 1));
            case "lte": return CelValue.FromBool(Num(args, 0) <= Num(args, 1));
            case "gte": return CelValue.FromBool(Num(args, 0) >= Num(args, 1));
            case "not": return CelValue.FromBool(!Cast.ToBoolean(args[0]));
        }

        if (!_functions.TryGet(name, out var binding))
        {
            throw new InvalidOperationException($"Unknown function: {name}");
        }

        return binding!.Call(args);
    }

    /// <summary>
    /// A number key is formatted as its shortest round-trip text, so 1 becomes "1" and indexes a list, while 1.5 becomes
    /// "1.5" and reads as null.
    /// </summary>
    private static CelValue ReadMember(CelValue value, CelValue key)
    {
        // Bool, null, list and map keys read as null.
        if (key.Kind != CelKind.String && key.Kind != CelKind.Number)
        {
            return CelValue.Null;
        }

        var keyString = key.Kind == CelKind.String ? key.String : Cast.ToDisplayString(key);

        if (value.Kind == CelKind.List)
        {
            // The key text must parse as an in-range int: "2" reads the third item, while -1, 1.5
            // or a word give null.
            if (!int.TryParse(keyString, out var index) || index < 0 || index >= value.List.Count)
            {
                return CelValue.Null;
            }

            return value.List[index];
        }

        // Reading a member of a string, number, bool or null gives null.
        if (value.Kind != CelKind.Map)
        {
            return CelValue.Null;
        }

        return value.Map.TryGetValue(keyString, out var result) ? result : CelValue.Null;
    }

    /// <summary>
    /// An argument past the end counts as 0.
    /// </summary>
    private static double Num(IReadOnlyList<CelValue> args, int index) =>
        index < args.Count ? Cast.ToNumber(args[index]) : 0;
}
