using System.Collections.Concurrent;
using Cel;

namespace World;

/// <summary>
/// The cartridge's compiled formulas and templates, keyed by source text, so the same text
/// written at several sites compiles once. (Unit B adds each persona's sense plan.)
/// </summary>
public sealed class Programs
{
    private readonly ConcurrentDictionary<string, CelProgram> _formulas = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TemplateProgram> _templates = new(StringComparer.Ordinal);

    public void Add(string source, CelProgram program) => _formulas[source] = program;

    public void Add(string source, TemplateProgram program) => _templates[source] = program;

    internal CelProgram? Formula(string source) => _formulas.GetValueOrDefault(source);

    internal TemplateProgram? Template(string source) => _templates.GetValueOrDefault(source);
}
