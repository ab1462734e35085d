namespace Cel;

/// <summary>One static type per value kind. There are no numeric widths, and
/// <see cref="Null"/> is not accepted where a bool or a number is required,
/// so a condition must be provably bool rather than possibly-null.</summary>
public enum CelType { Dyn, Bool, Number, String, List, Map, Null }

public static class CelTypes
{
    /// <summary>Is a value of type <paramref name="actual"/> allowed where
    /// <paramref name="expected"/> is required? <see cref="CelType.Dyn"/> is
    /// accepted on either side, and null anywhere but bool and number.</summary>
    public static bool Accepts(this CelType expected, CelType actual)
        => expected == CelType.Dyn || actual == CelType.Dyn || expected == actual
           || (actual == CelType.Null && expected != CelType.Bool && expected != CelType.Number);

    public static string Name(this CelType type) => type switch
    {
        CelType.Bool => "bool",
        CelType.Number => "number",
        CelType.String => "string",
        CelType.List => "list",
        CelType.Map => "map",
        CelType.Null => "null",
        _ => "dyn"
    };
}

/// <summary>The names one entry kind offers an expression, and the type of each
/// — what lets <see cref="Checker"/> reject an unknown name when the
/// expression is saved, instead of letting it read as undefined at render
/// time.
///
/// <see cref="Any"/> is open: every name it does not declare is accepted as
/// dyn. Other profiles are closed unless built open.</summary>
public sealed class ScopeProfile
{
    private readonly IReadOnlyDictionary<string, CelType> _vars;
    private readonly bool _open;

    public ScopeProfile(string name, IReadOnlyDictionary<string, CelType> vars, bool open = false)
    {
        // The dictionary is held as given, so its own comparer decides name lookups.
        Name = name; _vars = vars; _open = open;
    }

    public static ScopeProfile Any { get; } = new("open", new Dictionary<string, CelType>(), open: true);

    /// <summary>True when TryGet answers dyn for a name nothing declares.</summary>
    public bool Open => _open;

    public string Name { get; }
    public IEnumerable<string> Variables => _vars.Keys.OrderBy(k => k, StringComparer.Ordinal);

    public bool TryGet(string name, out CelType type)
    {
        if (_vars.TryGetValue(name, out type)) return true;
        // A declared name keeps its type even when open. An undeclared name reads as dyn but is
        // accepted only by an open profile.
        type = CelType.Dyn;
        return _open;
    }

    /// <summary>A closed copy named <paramref name="name"/>, with the extra names
    /// added or retyped.</summary>
    public ScopeProfile With(string name, params (string Name, CelType Type)[] extra)
    {
        // The copy is ordinal and closed, even when taken from Any. A name repeated in extra takes
        // its last type.
        var vars = new Dictionary<string, CelType>(_vars, StringComparer.Ordinal);
        foreach (var (n, t) in extra) vars[n] = t;
        return new ScopeProfile(name, vars);
    }
}
