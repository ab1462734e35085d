namespace World;

/// <summary>A sense function (<c>sense</c>, <c>sense.pick</c>, <c>sense.line_who</c>…): the kind of
/// answer it wants and the scope it reads.</summary>
public sealed class SenseType(string function, SenseKind kind, SenseScope scope)
{
    public string Function { get; } = function;
    public SenseKind Kind { get; } = kind;
    public SenseScope Scope { get; } = scope;
}
