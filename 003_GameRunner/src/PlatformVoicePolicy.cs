/*
 * Narrows installed platform voices to the ids worth offering, judging each voice by the words in
 * its name and id. Select drops blank ids and keeps one voice per id, sorted by ordinal id. It
 * then runs a chain of filters, and each filter keeps its matches only if at least one voice
 * matches. The gender, novelty, legacy and quality checks all read the same word split, so a word
 * in either the name or the id counts.
 */
namespace GameRunner;

/// <summary>
/// <para>Chooses the platform voices an author may hear. The renderer supplies installed voices; this small
/// policy removes novelty and obviously legacy voices, then falls back rather than inventing an ordering.</para>
/// </summary>
public static class PlatformVoicePolicy
{
    private static readonly HashSet<string> FemaleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "alice", "aria", "ava", "emma", "fiona", "hazel", "heera", "helena", "irina", "jenny",
        "karen", "linda", "moira", "samantha", "serena", "sonia", "susan", "tessa", "tracy", "victoria", "zira",
    };

    private static readonly HashSet<string> MaleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "alex", "andrew", "arthur", "brian", "christopher", "daniel", "david", "eric", "fred",
        "george", "guy", "james", "mark", "oliver", "ralph", "ryan", "thomas",
    };

    private static readonly HashSet<string> NoveltyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bahh", "bells", "boing", "bubbles", "cellos", "ceremony", "hysterical", "jester", "laughing", "organ",
        "superstar", "trinoids", "whisper", "wobble", "zarvox",
    };

    /// <summary>
    /// "fred" and "ralph" also appear in MaleNames, so such a voice can pass the gender step and
    /// then be dropped here when other voices remain.
    /// </summary>
    private static readonly HashSet<string> LegacyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "agnes", "albert", "bruce", "fred", "junior", "kathy", "princess", "ralph", "vicki",
    };

    private static readonly HashSet<string> QualityWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "enhanced", "natural", "neural", "online", "premium", "studio",
    };

    /// <summary>
    /// Return voice ids, narrowed step by step: not novelty, the same language, the wanted gender (else unmarked),
    /// not legacy, then remote or high-quality local voices. A step that would leave nothing is skipped.
    /// </summary>
    public static IReadOnlyList<string> Select(IEnumerable<PlatformVoice> source, string language, bool female)
    {
        // Because each step falls back instead of emptying the list, earlier steps take priority:
        // if no voice shares the language, that step passes the non-novelty list through
        // unchanged.
        return Prefer(Prefer(PreferGender(Prefer(Prefer(
                source.Where(v => !string.IsNullOrWhiteSpace(v.Id))
                    .GroupBy(v => v.Id, StringComparer.Ordinal)
                    .Select(g => g.First())
                    .OrderBy(v => v.Id, StringComparer.Ordinal)
                    .ToList(),
                v => !Novelty(v)), v => Primary(v.Language) == Primary(language)), female), v => !Legacy(v)), Quality)
            .Select(v => v.Id).ToArray();
    }

    private static List<PlatformVoice> Prefer(List<PlatformVoice> voices, Func<PlatformVoice, bool> predicate)
    {
        var preferred = voices.Where(predicate).ToList();
        // The fallback returns the input list itself, and an empty input stays empty.
        return preferred.Count > 0 ? preferred : voices;
    }

    private static List<PlatformVoice> PreferGender(List<PlatformVoice> voices, bool female)
    {
        var wanted = female ? 'f' : 'm';
        var chosen = voices.Where(v => Gender(v) == wanted).ToList();
        // Without a voice of the wanted gender, unmarked voices are preferred, and failing those
        // every voice is kept.
        return chosen.Count > 0 ? chosen : Prefer(voices, v => Gender(v) == '?');
    }

    private static bool Novelty(PlatformVoice voice)
    {
        var words = Words(voice);
        var combined = string.Join(' ', words);
        // The phrases are matched on the rejoined words, so "Bad-News" in an id becomes "Bad News"
        // and is caught.
        return words.Any(NoveltyNames.Contains) ||
            combined.Contains("bad news", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("good news", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("novelty", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("pipe organ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Legacy(PlatformVoice voice) => Words(voice).Any(LegacyNames.Contains);

    private static bool Quality(PlatformVoice voice)
    {
        // Remote voices always pass; a local voice needs one of the quality words.
        return !voice.Local || Words(voice).Any(QualityWords.Contains);
    }

    private static char Gender(PlatformVoice voice)
    {
        var words = Words(voice);
        // Female is checked first, so a voice carrying both kinds of word counts as female;
        // matching is per whole word, so "female" never matches "male".
        if (words.Any(w => w.Equals("female", StringComparison.OrdinalIgnoreCase) || FemaleNames.Contains(w))) return 'f';
        if (words.Any(w => w.Equals("male", StringComparison.OrdinalIgnoreCase) || MaleNames.Contains(w))) return 'm';
        return '?';
    }

    private static string[] Words(PlatformVoice voice)
    {
        // Every character that is not a letter or digit becomes a separator, e.g. name "Aria
        // (Natural)" and id "x.aria" give Aria, Natural, x, aria.
        return new string((voice.Name + " " + voice.Id).Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Primary(string language)
    {
        // Only a dash splits the tag, so "en-GB" gives "en" while "en_GB" stays whole, lowercased.
        var dash = language.IndexOf('-');
        return (dash < 0 ? language : language[..dash]).ToLowerInvariant();
    }
}
