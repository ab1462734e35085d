using System.Globalization;
using System.Text;
using World;

namespace GameRunner;

/// <summary>One slash command: a name and what follows it.</summary>
public sealed class SlashCommand(string name, string args)
{
    public string Name { get; } = name;
    public string Args { get; } = args;
}

/// <summary>Slash-command grammar and composer hints.
/// A command's arguments can be a fixed syntax ("{verb} {target}") or, for /do,
/// open-ended: the hint bar there shows the afforded verbs and, once one is typed,
/// that verb's completions so far.</summary>
public static class SlashCommands
{
    /// <summary>Folds compatibility forms (NFKC) and the slash look-alikes (fraction
    /// slash, division slash) to an ASCII slash, and strips control, format, surrogate
    /// and private-use characters, which Trim() leaves in place.</summary>
    public static string Normalize(string input)
    {
        var s = input.Normalize(NormalizationForm.FormKC).Trim();
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            char c = IsSlashChar(ch) ? '/' : ch;
            // Whitespace is never dropped, so word breaks survive.
            if (!Drop(c)) sb.Append(c);
        }

        var n = sb.ToString().Trim();
        // The first character is checked again so a leading slash look-alike still reads as a
        // command.
        return n.Length > 0 && IsSlashChar(n[0]) ? "/" + n[1..] : n;
    }

    public static bool IsSlash(string input) => Normalize(input).StartsWith('/');

    /// <summary>(name, arg) of a slash command; "" if the command has no argument.</summary>
    public static (string Name, string Arg) Split(string input)
    {
        var s = Normalize(input);
        var body = s.StartsWith('/') ? s[1..] : s;
        int end = NameEnd(body);
        // The name is only the leading run of letters, digits, '-' and '_'; anything after it,
        // trimmed, is the argument.
        return (body[..end].ToLowerInvariant(), body[end..].Trim());
    }

    /// <summary>The grammar reminder for the composer's hint bar.
    /// <paramref name="world"/> and <paramref name="playerId"/> feed /as (which
    /// entities may we puppet).</summary>
    public static IReadOnlyList<string> Hints(string input, World.World world, string playerId, IReadOnlyList<Affordance> aff)
    {
        string s = Normalize(input);
        if (!IsSlash(s)) return [];
        var body = s[1..];
        // With no space yet, the player is still typing the name, so the hint lists matching
        // commands.
        if (Space(body) < 0)
        {
            var b = All.Where(c => c.Name.StartsWith(body, StringComparison.OrdinalIgnoreCase)).ToList();
            // A lone match on "do" jumps straight to the verb list instead of the signature.
            if (b.Count == 1 && b[0].Name == "do") return DoVerbHints("", aff);
            // An empty body lists bare names; a partial one shows full signatures.
            return body.Length > 0 ? b.Select(Sig).ToList() : b.Select(c => "/" + c.Name).ToList();
        }

        var (name, arg) = Split(input);
        // Only exact, known names get argument hints.
        if (!All.Any(c => c.Name == name)) return [];
        return name switch
        {
            "do" => DoHints(arg, aff),
            "as" => AsHints(arg, world, playerId),
            _ => [],
        };
    }

    private static string Sig(SlashCommand c) => c.Args.Length > 0 ? "/" + c.Name + " " + c.Args : "/" + c.Name;

    private static bool IsSlashChar(char ch) => ch is '/' or '⁄' or '∕';

    private static bool Drop(char ch)
    {
        if (char.IsWhiteSpace(ch)) return false;
        var cat = char.GetUnicodeCategory(ch);
        return cat is UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse;
    }

    private static int NameEnd(string s)
    {
        int i = 0;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '-' or '_')) i++;
        return i;
    }

    private static int Space(string s)
    {
        for (int i = 0; i < s.Length; i++) if (char.IsWhiteSpace(s[i])) return i;
        return -1;
    }

    /// <summary>The hint shows every verb afforded here; it then folds to that
    /// verb's completions so far, and vanishes once a verb is typed but matches
    /// no continuation — so the composer itself flags what Enter would do wrong.</summary>
    private static IReadOnlyList<string> DoHints(string arg, IReadOnlyList<Affordance> aff)
    {
        var verbs = DoVerbs(aff);
        var (verb, prefix) = SplitDo(arg, verbs);
        // Until a whole afforded verb is typed, the argument is treated as a verb prefix.
        if (verb is null) return DoVerbHints(arg, aff);
        var rest = aff
            .Where(a => a.Verb == verb && a.MatchesArgs(prefix))
            .Select(a => a.Args).Distinct().ToList();
        // All completions go in one hint line, joined by the separator; an empty result means
        // nothing fits.
        return rest.Count > 0 ? [string.Join(Sep, rest)] : [];
    }

    private static IReadOnlyList<string> DoVerbs(IReadOnlyList<Affordance> aff)
        => aff.Select(a => a.Verb).Distinct().ToList();

    private static IReadOnlyList<string> DoVerbHints(string prefix, IReadOnlyList<Affordance> aff)
    {
        var match = DoVerbs(aff).Where(v => v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        return match.Count > 0 ? ["/do " + string.Join(Sep, match)] : [];
    }

    private const string Sep = " · ";

    private static IReadOnlyList<string> AsHints(string arg, World.World world, string playerId)
    {
        // The player's own entity is excluded. Matching on either label or id lets a typed id find
        // a named entity.
        return world.Entities.Where(e => e.Id != playerId && Label(e).Length > 0)
            .Where(e => Label(e).StartsWith(arg, StringComparison.OrdinalIgnoreCase)
                     || e.Id.StartsWith(arg, StringComparison.OrdinalIgnoreCase))
            .Select(Label).Distinct().ToList();
    }

    /// <summary>
    /// Entities without a name are labelled by id.
    /// </summary>
    private static string Label(World.Entity e) => e.Name.Length > 0 ? e.Name : e.Id;

    /// <summary>Longest afforded verb that the argument leads with, as a whole word.</summary>
    public static (string? Verb, string Remainder) SplitDo(string arg, IReadOnlyList<string> verbs)
    {
        string? verb = null;
        foreach (var v in verbs)
        {
            // A verb counts only when it fills the whole argument or is followed by a space, so
            // "go" does not match "gone". The longest one wins, so "pick up" beats "pick".
            if ((arg.Equals(v, StringComparison.OrdinalIgnoreCase)
                || arg.StartsWith(v + " ", StringComparison.OrdinalIgnoreCase))
                && (verb is null || v.Length > verb.Length))
                verb = v;
        }
        // If no verb matches, the whole argument is returned unchanged as the remainder.
        return verb is null ? (null, arg) : (verb, arg[verb.Length..].Trim());
    }

    public static readonly IReadOnlyList<SlashCommand> All = [
        new("do", "{verb} {target}"),
        new("as", "{entity}"),
        new("log", ""),
        new("menu", ""),
        new("dump", ""),
        new("save", ""),
        new("replay", ""),
        new("quit", ""),
    ];
}
