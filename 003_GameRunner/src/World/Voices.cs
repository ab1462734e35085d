namespace World;

/// <summary>
/// The voices a speech model offers and how speakers are matched to them. A speaker's voice may be
/// written as a phrase ("a gruff british man"); <see cref="Query"/> turns it into trait tags,
/// <see cref="Rank"/> orders a model's voices for one speaker, and <see cref="Assign"/> hands each
/// speaker the best voice nobody else holds. Every order is fixed by the speaker and voice ids
/// alone, so the same cast gets the same voices in every run.
/// </summary>
public static class Voices
{
    /// <summary>
    /// Kokoro's English voices. The id's first letter is the accent (a American, b British), the
    /// second the gender (f, m).
    /// </summary>
    public static readonly IReadOnlyList<string> KokoroHouse =
    [
        "af_heart", "af_alloy", "af_aoede", "af_bella", "af_jessica", "af_kore", "af_nicole", "af_nova",
        "af_river", "af_sarah", "af_sky", "am_adam", "am_echo", "am_eric", "am_fenrir", "am_liam",
        "am_michael", "am_onyx", "am_puck", "am_santa", "bf_alice", "bf_emma", "bf_isabella", "bf_lily",
        "bm_daniel", "bm_fable", "bm_george", "bm_lewis",
    ];

    private static readonly IReadOnlyList<VoiceSpec> KokoroRoster = KokoroHouse.Select(Kokoro).ToArray();

    /// <summary>Words a voice phrase uses for a trait tag; any other word is its own tag.</summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        ["woman"] = "female", ["women"] = "female", ["girl"] = "female", ["lady"] = "female",
        ["feminine"] = "female", ["she"] = "female", ["her"] = "female",
        ["man"] = "male", ["men"] = "male", ["boy"] = "male", ["guy"] = "male", ["gentleman"] = "male",
        ["masculine"] = "male", ["he"] = "male", ["him"] = "male",
        ["english"] = "british", ["england"] = "british", ["uk"] = "british",
        ["us"] = "american", ["usa"] = "american", ["america"] = "american",
    };

    /// <summary>Words that carry no trait, dropped from a phrase.</summary>
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "with", "of", "voice", "voiced", "sounding", "accent", "accented",
        "very", "quite",
    };

    /// <summary>The model's catalogued voices with their traits; empty for a model this table
    /// does not know.</summary>
    public static IReadOnlyList<VoiceSpec> Roster(string model) =>
        IsKokoro(model) ? KokoroRoster : Array.Empty<VoiceSpec>();

    /// <summary>The voices a speech task uses when the cartridge lists none.</summary>
    public static IReadOnlyList<string> DefaultPool(string model) =>
        IsKokoro(model) ? KokoroHouse : Array.Empty<string>();

    /// <summary>The configured voice ids as specs: the roster's entry where it has one, else a
    /// spec with no traits.</summary>
    public static IReadOnlyList<VoiceSpec> Specs(string model, IReadOnlyList<string> voices)
    {
        var roster = Roster(model);
        return voices.Select(id => roster.FirstOrDefault(v => v.Id == id) ?? new VoiceSpec(id, id, "|||"))
            .ToArray();
    }

    /// <summary>Whether the model reads ElevenLabs v3 audio tags ("[sighs]") in its prompt.</summary>
    public static bool SupportsAudioTags(string model) =>
        Name(model).StartsWith("eleven_v3", StringComparison.Ordinal)
        || Name(model).StartsWith("eleven-v3", StringComparison.Ordinal);

    /// <summary>A voice phrase as trait tags, lower case, each once in phrase order: "A warm
    /// English woman" gives warm, british, female.</summary>
    public static IReadOnlyList<string> Query(string text)
    {
        var tags = new List<string>();
        var words = new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            if (Filler.Contains(word)) continue;
            var tag = Synonyms.GetValueOrDefault(word, word);
            if (!tags.Contains(tag)) tags.Add(tag);
        }
        return tags;
    }

    /// <summary>How many of the tags the voice has; 0 when it has none of them, or when a tag
    /// asks for the other gender.</summary>
    public static int Score(IReadOnlyList<string> tags, VoiceSpec spec)
    {
        var score = 0;
        foreach (var tag in tags)
        {
            if (spec.Has(tag)) score++;
            else if (tag is "female" or "male" && (spec.Has("female") || spec.Has("male"))) return 0;
        }
        return score;
    }

    /// <summary>
    /// The voices of <paramref name="search"/> that answer the tags, best first; with no tags,
    /// all of them. Equal scores fall in an order drawn from the speaker and voice ids, so two
    /// speakers asking the same thing start from different voices.
    /// </summary>
    public static IReadOnlyList<VoiceSpec> Rank(string speaker, IReadOnlyList<string> tags,
        IReadOnlyList<VoiceSpec> search) =>
        search.Select(v => (Voice: v, Score: tags.Count == 0 ? 1 : Score(tags, v)))
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .ThenBy(s => Ids.Hash(speaker + "\0" + s.Voice.Id))
            .Select(s => s.Voice)
            .ToArray();

    /// <summary>
    /// Speaker id → voice id, speakers served in the order given: each takes its first ranked
    /// voice not in <paramref name="taken"/> (which it then joins). When every ranked voice is
    /// taken the speaker shares its first one; a speaker with no ranked voice gets none.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Assign(
        IEnumerable<(string Speaker, IReadOnlyList<VoiceSpec> Ranked)> speakers, HashSet<string> taken)
    {
        var cast = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (speaker, ranked) in speakers)
        {
            if (ranked.Count == 0) continue;
            var voice = ranked.FirstOrDefault(v => !taken.Contains(v.Id)) ?? ranked[0];
            taken.Add(voice.Id);
            cast[speaker] = voice.Id;
        }
        return cast;
    }

    private static bool IsKokoro(string model) => Name(model).StartsWith("kokoro", StringComparison.Ordinal);

    /// <summary>The model's own name, without its provider prefix: "tts/kokoro" gives "kokoro".</summary>
    private static string Name(string model) => model[(model.LastIndexOf('/') + 1)..].Trim().ToLowerInvariant();

    private static VoiceSpec Kokoro(string id) => new(id,
        char.ToUpperInvariant(id[3]) + id[4..],
        (id[1] == 'f' ? "female" : "male") + "|" + (id[0] == 'b' ? "british" : "american") + "||");
}
