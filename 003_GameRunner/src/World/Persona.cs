namespace World;

/// <summary>
/// A mind's authored self, by persona id: the prompt it speaks from (text or template), the LLM
/// brain tier it thinks with (empty for the default), the actions it may take, the goals it may
/// pursue, its standing <c>when</c> rules and its named senses.
/// </summary>
public sealed class Persona(string id, string prompt, string brain, IReadOnlyList<ActionSpec> actions, IReadOnlyList<GoalSpec> goals,
    IReadOnlyList<WhenSpec> whens, IReadOnlyDictionary<string, SenseAsk> senses)
{
    public string Id { get; } = id;
    public string Prompt { get; } = prompt;
    public string Brain { get; } = brain;
    public IReadOnlyList<ActionSpec> Actions { get; } = actions;
    public IReadOnlyList<GoalSpec> Goals { get; } = goals;
    public IReadOnlyList<WhenSpec> Whens { get; } = whens;
    public IReadOnlyDictionary<string, SenseAsk> Senses { get; } = senses;
}
