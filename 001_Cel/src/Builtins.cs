namespace Cel;

/// <summary>
/// The built-in numeric functions and argmax, registered into a fresh
/// <see cref="FunctionRegistry"/>. Numbers are read through
/// <see cref="Cast.ToNumber"/>.
/// </summary>
public static class Builtins
{
    // argmax() takes a map and an optional key to leave out, and returns the
    // key of the greatest number.
    public static FunctionRegistry Create()
    {
        var numbers = CelType.Number;
        var registry = new FunctionRegistry();
        registry.Add("abs", numbers, numbers,
            new CelFunction(args => Num(Arg(args, 0) < 0 ? -Arg(args, 0) : Arg(args, 0))));
        registry.Add("floor", numbers, numbers,
            new CelFunction(args => Num(Math.Floor(Arg(args, 0)))));
        registry.Add("ceil", numbers, numbers,
            new CelFunction(args => Num(Math.Ceiling(Arg(args, 0)))));
        // Halves round toward positive infinity: 2.5 gives 3, and -2.5 gives -2.
        registry.Add("round", numbers, numbers,
            new CelFunction(args => Num(Math.Floor(Arg(args, 0) + 0.5))));// round half up
        // DefaultIfEmpty makes min() and max() with no arguments return 0 instead of throwing.
        registry.AddMany("min", numbers, numbers, new CelFunction(args => Num(args.Select(Cast.ToNumber).DefaultIfEmpty().Min())));
        registry.AddMany("max", numbers, numbers, new CelFunction(args => Num(args.Select(Cast.ToNumber).DefaultIfEmpty().Max())));
        // clamp(x, lo, hi): clamp(15, 0, 10) is 10. When lo exceeds hi, lo wins, so clamp(5, 8, 2)
        // is 8.
        registry.Add("clamp", numbers, numbers, numbers, numbers,
            new CelFunction(args => Num(Math.Max(Arg(args, 1), Math.Min(Arg(args, 2), Arg(args, 0))))), 3);
        registry.Add("argmax", CelType.String, CelType.Map, CelType.String,
            new CelFunction(ArgMax), true);
        return registry;
    }

    /// <param name="args">(map, exclude?) — the key whose value is greatest,
    /// leaving out the excluded key. Keys are walked in ordinal order, so a tie
    /// goes to the first of them. Non-numeric values do not compete, and when
    /// none is left the result is the empty string.</param>
    private static CelValue ArgMax(IReadOnlyList<CelValue> args)
    {
        // The excluded key is matched by its display string.
        string skip = args.Count > 1 ? Cast.ToDisplayString(args[1]) : "";
        string best = "";
        double max = double.NegativeInfinity;
        foreach (var entry in args[0].Map.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
        {
            if (entry.Key == skip) continue;
            if (entry.Value.Kind != CelKind.Number) continue;
            // Only a strictly greater value replaces the best, so a tie keeps the ordinal-first
            // key: {b: 3, a: 3} gives "a". A value of negative infinity never wins.
            if (entry.Value.Number <= max) continue;
            best = entry.Key; max = entry.Value.Number;
        }
        return CelValue.FromString(best);
    }

    private static double Arg(IReadOnlyList<CelValue> args, int index)
        => index < args.Count ? Cast.ToNumber(args[index]) : 0;

    private static CelValue Num(double value) => CelValue.FromNumber(value);
}
