namespace World;

/// <summary>
/// What a mind knows as its turn begins: who it is (its rendered prompt), where it is and who
/// hears it, what it has witnessed, the event it answers, whom it speaks to and the direction of
/// the turn, and the numbered options it may take.
/// </summary>
public sealed class NpcTurnContext
{
    internal NpcTurnContext(Entity self, string prompt, IReadOnlyList<Percept> around, IReadOnlyList<string> audience,
        IReadOnlyList<string> transcript, IReadOnlyList<string> latest, IReadOnlyList<ActionCandidate> candidates, string addressee, string addresseeName, string direction)
    {
        Self = self; Prompt = prompt; Around = around; Audience = audience; Transcript = transcript; Latest = latest;
        Candidates = candidates; Addressee = addressee; AddresseeName = addresseeName; Direction = direction;
    }

    internal Entity Self { get; }
    internal string Prompt { get; }
    internal IReadOnlyList<Percept> Around { get; }
    /// <summary>The names of the others who hear the mind.</summary>
    internal IReadOnlyList<string> Audience { get; }
    /// <summary>What the mind witnessed before the events it answers, one line each.</summary>
    internal IReadOnlyList<string> Transcript { get; }
    /// <summary>The events it answers, one line each.</summary>
    internal IReadOnlyList<string> Latest { get; }
    public IReadOnlyList<ActionCandidate> Candidates { get; }
    /// <summary>The id of whom the turn speaks to, or empty.</summary>
    public string Addressee { get; }
    internal string AddresseeName { get; }
    /// <summary>What the turn is to say, or empty for a free answer.</summary>
    public string Direction { get; }
}
