using System.Collections.Concurrent;
using Cel;

namespace World;

/// <summary>
/// The cartridge's compiled formulas and templates, keyed by source text, so the same text
/// written at several sites compiles once, and each persona's sense plan.
/// </summary>
public sealed class Programs
{
    private readonly ConcurrentDictionary<string, CelProgram> _formulas = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TemplateProgram> _templates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SensePlan> _senses = new(StringComparer.Ordinal);

    public void Add(string source, CelProgram program) => _formulas[source] = program;

    public void Add(string source, TemplateProgram program) => _templates[source] = program;

    /// <summary>Sets the asks a persona's sense turn puts to the classifier.</summary>
    public void Add(string personaId, SensePlan plan) => _senses[personaId] = plan;

    /// <summary>A persona's sense plan; empty for a persona that senses nothing.</summary>
    public SensePlan Sense(string personaId) => _senses.GetValueOrDefault(personaId) ?? SensePlan.Empty;

    internal CelProgram? Formula(string source) => _formulas.GetValueOrDefault(source);

    internal TemplateProgram? Template(string source) => _templates.GetValueOrDefault(source);
}
