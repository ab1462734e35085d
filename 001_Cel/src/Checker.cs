/*
 * Type-checks an expression tree bottom-up: Type gives each node a CelType, literals by their
 * value kind, variables by the scope profile, and operations by dispatching on the operator name
 * to helpers that type the children first and return the first error. Check then tests the root's
 * inferred type against the type the caller requires. An operand typed dyn passes every type test
 * here, so only a concrete mismatch is refused.
 */
namespace Cel;

/// <summary>
/// A static check that walks the same <see cref="Expr"/> tree the evaluator
/// runs, so "saved and then refused at render" and "refused when saved"
/// cannot disagree — it is the same parse.
///
/// This layer finds what does not exist — a name the scope does not offer,
/// a function that is not registered — and operands whose types cannot fit.
/// </summary>
public static class Checker
{
    /// <returns>Null when the expression is possible; otherwise a
    /// human-readable reason.</returns>
    public static string? Check(Expr expr, ScopeProfile scope, FunctionRegistry functions,
        CelType expected, out CelType actual)
    {
        // actual is passed out even when the expected-type test below fails.
        var error = Type(expr, scope, functions, out actual);
        if (error != null) return error;
        // Accepts is asymmetric: an expected Bool refuses a null-typed root, while an expected
        // String admits it.
        if (!expected.Accepts(actual))
            return "expected " + expected.Name() + ", found " + actual.Name();
        return null;
    }

    private static string? Type(Expr expr, ScopeProfile scope, FunctionRegistry functions, out CelType type)
    {
        // Dyn is the fallback, left in place by unknown node kinds and by some error returns.
        type = CelType.Dyn;
        switch (expr)
        {
            case LiteralExpr literal:
                // Literal types follow the runtime value kind; any other kind, such as a null
                // value, types as null.
                type = literal.Value.Kind switch
                {
                    CelKind.Bool => CelType.Bool,
                    CelKind.Number => CelType.Number,
                    CelKind.String => CelType.String,
                    CelKind.List => CelType.List,
                    CelKind.Map => CelType.Map,
                    _ => CelType.Null
                };
                return null;

            case VariableExpr variable:
                // An open scope answers true with dyn for undeclared names, so only a closed scope
                // reports an unknown name.
                if (scope.TryGet(variable.Name, out type)) return null;
                return "unknown name '" + variable.Name + "' in " + scope.Name + " scope"
                    + (scope.Variables.Any() ? " (offers " + string.Join(", ", scope.Variables) + ")" : "");

            case OperationExpr op:
                // Operators are matched by name before registered functions, so a function
                // registered under an operator's name is never checked as a call.
                return op.Name switch
                {
                    // Children are checked (so an unknown name deep inside a
                    // list still refuses) but never constrained.
                    "list" => Args(op, scope, functions, CelType.Dyn, out type, CelType.List),
                    "map" => Args(op, scope, functions, CelType.Dyn, out type, CelType.Map),
                    "not" => Args(op, scope, functions, CelType.Bool, out type, CelType.Bool),
                    "and" or "or" => Args(op, scope, functions, CelType.Bool, out type, CelType.Bool),
                    "add" or "mod" or "sub" or "mul" or "div" or "negate"
                        => Args(op, scope, functions, CelType.Number, out type, CelType.Number),
                    "lte" or "gte" or "lt" or "gt"
                        => Args(op, scope, functions, CelType.Number, out type, CelType.Bool),
                    "neq" or "eq" => Comparison(op, scope, functions, out type),
                    "member" or "index" => Member(op, scope, functions, out type),
                    "ternary" => Ternary(op, scope, functions, out type),
                    _ => Call(op, scope, functions, out type)
                };

            // Other node kinds pass as dyn without a check.
            default:
                return null;
        }
    }

    private static string? Args(OperationExpr op, ScopeProfile scope, FunctionRegistry functions,
        CelType want, out CelType type, CelType result)
    {
        // The result is fixed by the operator whatever the operands are; lt yields bool from
        // number operands.
        type = result;
        foreach (var arg in op.Args)
        {
            var error = Type(arg, scope, functions, out var actual);
            if (error != null) return error;
            // Null fails a number or bool requirement, so a null literal operand to add is
            // refused.
            if (!want.Accepts(actual))
                return "expected " + want.Name() + ", found " + actual.Name();
        }
        return null;
    }

    private static string? Comparison(OperationExpr op, ScopeProfile scope, FunctionRegistry functions,
        out CelType type)
    {
        type = CelType.Bool;
        // Number against string fails both ways; null against string passes because string accepts
        // null; null against number fails, since number refuses null and null accepts only null or
        // dyn.
        var error = Type(op.Args[0], scope, functions, out var left);
        if (error != null) return error;
        error = Type(op.Args[1], scope, functions, out var right);
        if (error != null) return error;
        // Two sides compare when either would accept the other.
        if (!left.Accepts(right) && !right.Accepts(left))
            return "cannot compare " + left.Name() + " with " + right.Name();
        return null;
    }

    private static string? Member(OperationExpr op, ScopeProfile scope, FunctionRegistry functions,
        out CelType type)
    {
        // The result stays dyn: a member's type cannot be known from the receiver's type.
        type = CelType.Dyn;
        var error = Type(op.Args[0], scope, functions, out var receiver);
        if (error != null) return error;
        // The key is checked like any other expression; only its type, not a
        // name inside it, is statically knowable.
        if (receiver.Accepts(CelType.Map) || receiver.Accepts(CelType.List))
            return Type(op.Args[1], scope, functions, out _);
        // Only a dyn, map or list receiver reaches the key check; a string, number, bool or null
        // receiver stops here.
        return "cannot read a member of " + receiver.Name();
    }

    private static string? Ternary(OperationExpr op, ScopeProfile scope, FunctionRegistry functions,
        out CelType type)
    {
        type = CelType.Dyn;
        var error = Type(op.Args[0], scope, functions, out var condition);
        if (error != null) return error;
        // Dyn passes as a possible bool; null and every other concrete type are refused.
        if (!CelType.Bool.Accepts(condition))
            return "a condition must be bool, found " + condition.Name();
        error = Type(op.Args[1], scope, functions, out var whenTrue);
        if (error != null) return error;
        error = Type(op.Args[2], scope, functions, out var whenFalse);
        if (error != null) return error;
        // Arms that disagree make the ternary dyn: a number arm and a null arm give dyn, which
        // then passes any later type test.
        type = whenTrue == whenFalse ? whenTrue : CelType.Dyn;
        return null;
    }

    private static string? Call(OperationExpr op, ScopeProfile scope, FunctionRegistry functions, out CelType type)
    {
        type = CelType.Dyn;
        if (!functions.TryGet(op.Name, out var binding))
            return "unknown function '" + op.Name + "'";
        // Set before the argument checks, so the result type reaches the caller even when an
        // argument error is returned.
        type = binding.Result;
        // Least is the minimum count; for a non-variadic binding the maximum is its declared
        // argument list, so arguments between Least and Args.Count are optional.
        if (op.Args.Count < binding.Least)
            return "'" + op.Name + "' needs " + binding.Least + " argument" + (binding.Least == 1 ? "" : "s")
                + ", given " + op.Args.Count + " — " + binding.Signature(op.Name);
        if (!binding.Variadic && op.Args.Count > binding.Args.Count)
            return "'" + op.Name + "' takes " + binding.Args.Count + " argument" + (binding.Args.Count == 1 ? "" : "s")
                + ", given " + op.Args.Count + " — " + binding.Signature(op.Name);
        for (var index = 0; index < op.Args.Count; index++)
        {
            var error = Type(op.Args[index], scope, functions, out var actual);
            if (error != null) return error;
            // A variadic binding types every argument by its first declared type; otherwise index
            // stays within Args because the count was checked above.
            var want = binding.Variadic ? binding.Args[0] : binding.Args[index];
            if (!want.Accepts(actual))
                return "'" + op.Name + "' argument " + (index + 1) + " expected " + want.Name()
                    + ", found " + actual.Name() + " — " + binding.Signature(op.Name);
        }
        return null;
    }
}
