/*
 * Builds a Markdown document listing the names the `.drama` language accepts. Render writes a
 * fixed heading and intro, then calls Section once per vocabulary in a fixed order. Each section
 * takes its names from another class's static data and prints them as one backticked,
 * comma-separated line through Inline. Some lists are sorted ordinally so the output does not
 * depend on declaration order; others keep the order their provider yields. Nothing is cached, so
 * each call re-reads the providers and returns a fresh string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GameRunner;

/// The companion's vocabulary registry: every name the compiler accepts, rendered from the same
/// declarations the compiler checks, so it cannot drift from what loads. Each
/// list is complete for what it claims; the extensible vocabularies say so in the text.
public static class SpecDoc
{
    /// <summary>
    /// A relative path only; Render neither reads nor writes it.
    /// </summary>
    public const string DefaultPath = "docs/drama-vocabulary-registry.md";

    public static string Render()
    {
        // One builder collects the whole document, and sections appear in the order they are
        // appended, so reordering the calls below reorders the output.
        var b = new StringBuilder();
        b.AppendLine("# `.drama` vocabulary registry");
        b.AppendLine();
        b.AppendLine("Each list is complete for its fixed vocabulary; extensible names, such as");
        b.AppendLine("authored action verbs and story emotions, are called out below. The compiler");
        b.AppendLine("enforces them.");

        // Signature strings are printed exactly as the scripting layer produces them, each wrapped
        // whole in backticks.
        Section(b, "Expression functions",
            "Every name a formula may call, with what it takes and what it answers — the world's " +
            "own vocabulary and the language's arithmetic, checked against these signatures when " +
            "the cartridge loads. Operators are CEL's: `+ - * / % == != < <= > >= && || ! ?:`, " +
            "with member access, indexing, list and map literals. Square brackets mark optional " +
            "arguments. Entity positions are `dyn` because they accept either an id string or an " +
            "`{id, name}` reference.",
            World.Scripting.Signatures());

        // Each profile becomes one entry such as "Name: a, b"; a profile with no variables reads
        // "Name: nothing" rather than ending in an empty tail. Inline then backticks the whole
        // entry, not each variable.
        Section(b, "Formula scopes",
            "Which names a formula may read depends on where it is written. A name outside its " +
            "scope is a load error.",
            Formulas.Profiles.Select(p => p.Name + ": " +
                (p.Variables.Any() ? string.Join(", ", p.Variables) : "nothing")));

        // The environment leaves are spliced into the note through Inline, so they appear
        // backticked inside the prose, separate from the field list printed after the note.
        Section(b, "World effect verbs",
            "Inside an Action block, `World <verb> ...` writes stagecraft globals. " +
            "`environment.<leaf>` moves the stage's atmosphere over what `Game environment` set, " +
            "with leaf one of " + Inline(World.EnvironmentState.Leaves) + "; an empty value hands a leaf back. A cue " +
            "writes the same leaves as one map, `Stage environment { sky: { top: #.. }, fog: { near: 12 } }`, " +
            "shaped exactly like `Game environment`.",
            World.Effects.WorldFields);

        Section(b, "Entity effect verbs",
            "Also `emotion.<name>` (any emotion name, value 0..1, plus optional duration seconds), " +
            "`wearing.<slot>` (what a body wears in that slot, in words), and `light.<sub>` with " +
            "sub one of " + Inline(World.Effects.LightSubs) + ". `state.<name>` writes a typed scalar: strings " +
            "remain strings; numbers and booleans remain typed; null clears. Use an action role or " +
            "literal entity as " +
            "the subject: `Target watch = actor`, `Actor gesture nod`, " +
            "`Target emotion.surprised 0.8 12s`, or `lamp hidden true`. Timed emotions stack and cool to zero; an emotion " +
            "without a duration is durable. Cue directions use the same verbs.",
            World.Effects.EntityFields);

        // Ordinal ordering keeps the list stable across cultures; for example, uppercase names
        // sort before lowercase ones.
        Section(b, "Event verbs for `Action on` listeners",
            "A listener also matches any authored `Action verb`; `Action on \"*\"` matches every " +
            "event. Verbs not listed under perceivable events here are internal stagecraft.",
            World.EventVerbs.All().OrderBy(v => v, System.StringComparer.Ordinal));

        // Only each reaction's id is listed, in the order SocialDefaults yields them.
        Section(b, "Built-in social reactions",
            "Default reactions every minded character carries: `attend` faces whoever addresses " +
            "it, `reply` answers another character who does (the player's addressed line already " +
            "draws a direct response), `chime` occasionally joins an addressed exchange nearby, " +
            "and `stir` breaks a long silence — `stir` listens to the pulse, so it spends nothing " +
            "unless the cartridge sets one (`Game pulse 10`). An authored action with the same id " +
            "shadows the default; `Action if false` silences it.",
            World.PersonaSystem.SocialDefaults.Select(a => a.Id));

        Section(b, "Supported postures",
            "The stances a seat may ask for in its `extras.pose`, and `pose` may set. A body's " +
            "asset supplies the clip of the same name; `gesture` names any clip the asset carries.",
            Postures.Ids.OrderBy(g => g, System.StringComparer.Ordinal));

        // Unlike the sorted sections, this list keeps the order Rigs.Emotions provides.
        Section(b, "Face emotions",
            "Emotion names that drive a body's face when its asset carries a morph of the same " +
            "name. Other emotion names are still valid story state for HUDs and conditions.",
            Rigs.Emotions);

        Section(b, "Standard effects",
            "Effect macros the runtime always carries, named by `use(\"<id>\", {...})` inside an " +
            "effect source. Every parameter is required and may be any expression, including " +
            "another effect. A cartridge shadows one by declaring `Game effects.<id>` itself.",
            VfxLibrary.StandardSignatures());

        // Sorted by plain ordinal comparison, the same as the postures and event verbs.
        Section(b, "Geometry kinds",
            "The kind segment in a dotted `geometry.<kind>.<field>` declaration. A kind's own " +
            "name is also a path of its own, so `box [w, h, d]` means `geometry.box` with the " +
            "dimensions below filled in order.",
            SceneMaker.Parsing.SceneJson.GeometryKinds.OrderBy(g => g, System.StringComparer.Ordinal));

        // Vectors are sorted by kind, and each is written as "kind: slot, slot". The camera entry
        // is appended after the sort, so it always comes last, whatever its name.
        Section(b, "Geometry vectors",
            "The dimensions a vector fills, in order. Kinds built from lists of points have no " +
            "vector form. `camera` takes one too.",
            SceneMaker.Parsing.SceneJson.GeometrySlots
                .OrderBy(x => x.Key, System.StringComparer.Ordinal)
                .Select(x => x.Key + ": " + string.Join(", ", x.Value))
                .Append("camera: " + string.Join(", ", SceneMaker.Parsing.SceneJson.CameraSlots)));

        // Line breaks come from AppendLine and so follow Environment.NewLine on the running
        // platform.
        return b.ToString();
    }

    /// <summary>
    /// Each section is written as a blank line, an H2 title, a blank line, the note, a blank line,
    /// and then all names on a single line. An empty names sequence still writes that final line,
    /// empty.
    /// </summary>
    private static void Section(StringBuilder sb, string title, string note, IEnumerable<string> names)
    {
        sb.AppendLine();
        sb.AppendLine("## " + title);
        sb.AppendLine();
        sb.AppendLine(note);
        sb.AppendLine();
        sb.AppendLine(Inline(names));
    }

    /// <summary>
    /// For names a and b this yields "`a`, `b`". Names are inserted as they stand, without
    /// escaping.
    /// </summary>
    private static string Inline(IEnumerable<string> names)
        => string.Join(", ", names.Select(n => "`" + n + "`"));
}
