using Drama;

namespace GameRunner;

/// <summary>
/// One forward pass: what to roll, how to assign, and who "writes".
///
/// Two authoring tiers share this type:
///
/// - Low-level (explicit intent): <see cref="Roll"/> is a
///   raw cutTalky RollSpec (count / tools / slots / format options), <see cref="Assign"/>
///   an AssignSpec (literal moves), and <see cref="Author"/> the author name. Leaving
///   Roll/Assign null keeps today's behavior.
/// - Drama (prototypal, the recommended path): <see cref="Pitch"/> is a Drama pitch whose
///   event vocabulary the compiler derives Roll + Assign from, and whose per-move
///   <see cref="Slots"/> keep every move anchored to real construct entities. Authors are
///   resolved from construct metadata (game_team / game_role / team_role).
///
/// <see cref="Cues"/> is the pass-specific narrative layout handed to the assigner
/// opaquely; the Drama path additionally gets the engine cue vocabulary (registered once
/// by the game) and synthesizes the per-pass phase/number/year stamps automatically.
/// </summary>
public sealed class PassDef
{
    public PassDef(string id, string label, RollDef roll, AssignDef assign, string author,
        IReadOnlyList<string> context, string construct, string data,
        IReadOnlyList<CueStamp> cues,
        IReadOnlyDictionary<string, IReadOnlyList<string>> slots)
    {
        Id = id;
        // Label defaults express what the pass authors, so runners keep no
        // per-pass label tables.
        Label = label.Length > 0 ? label : DramaIds.Display(id);
        Roll = roll;
        Assign = assign;
        Author = author;
        Context = context;
        Construct = construct;
        Data = data;
        Cues = cues;
        Slots = slots;
    }

    public string Id { get; }
    public string Label { get; }
    /// <summary>
    /// Null on the low-level tier means no explicit roll, which keeps the default behavior; the
    /// Drama tier derives it from the pitch instead.
    /// </summary>
    public RollDef? Roll { get; }
    public AssignDef? Assign { get; }
    public string Author { get; }
    public IReadOnlyList<string> Context { get; }
    public string Construct { get; }
    public string Data { get; }
    public IReadOnlyList<CueStamp> Cues { get; }
    /// <summary>
    /// Keyed by move; each list names the construct entities that move stays anchored to.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Slots { get; }
}
