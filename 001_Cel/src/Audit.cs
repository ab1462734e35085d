namespace Cel;

/// <summary>Walks a parsed expression for a function name that is neither an
/// operator nor registered, so a typo ends at parse time instead of at
/// render.</summary>
public static class Audit
{
    /// <returns>The first unknown name, or null when every name is known.</returns>
    private static string? Unknown(Expr expr, FunctionRegistry functions)
        => expr is not OperationExpr op
            ? null
            : !Known(op.Name, functions)
                ? "unknown function '" + op.Name + "'"
                : op.Args.Select(arg => Unknown(arg, functions)).FirstOrDefault(error => error != null);

    private static bool Known(string name, FunctionRegistry functions)
        => Parser.IsOperation(name) || functions.TryGet(name, out _);

    /// <returns>Human-readable reason the expression is not
    /// well-formed, or null when it is.</returns>
    public static string? Diagnose(string expr, FunctionRegistry functions)
    {
        var ast = Parser.Parse(expr);
        // A parse failure is reported in place of any name check.
        return ast == null ? "expression does not parse: " + expr : Unknown(ast, functions);
    }

}
