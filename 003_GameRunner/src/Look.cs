using System;
using System.Collections.Generic;
using System.Text;
using World;

namespace GameRunner;

/// <summary>
/// Appearance and feeling. A character's look is authored once, on its
/// model's rig extras, and may be overridden by what the entity wears and
/// how its hair is set; its feeling is read live from its emotions.
/// </summary>
public static class Look
{
    /// <summary>Plug the look view into a world: the world's describe hook
    /// reads <see cref="Fields"/>, and supported postures are bound.</summary>
    public static void Bind(World.World world)
    {
        world.Describe = e => Fields(e, world);
        SupportedPostures.Bind(world);
    }

    /// <summary>The look and the current mood: the model's fields plus what
    /// the entity wears, how it stands, what it feels, whom it watches, and
    /// the assembled <c>look</c> sentence. An entity with no body or no rig
    /// gets only its mood. <paramref name="world"/> is null when called
    /// outside a live session; that leaves the watching field empty.</summary>
    public static IReadOnlyDictionary<string, string> Fields(Entity e, World.World? world)
    {
        var mood = Mood(e, world?.Time ?? 0);
        if (e.Body.Length == 0) return new Dictionary<string, string> { ["mood"] = mood };
        // A missing model lookup hook, an unknown body or a model with no rig all end here with
        // mood alone.
        var rig = world?.Prefabs.Models?.Invoke(e.Body)?.Rig;
        if (rig is null) return new Dictionary<string, string> { ["mood"] = mood };
        var extras = rig.Extras;
        var desc = extras.TryGetValue("desc", out var authoredDesc) ? authoredDesc : "";
        // What the entity actually wears overrides the rig's fixed "wearing"
        // extra, which stays what a model with no choices gets.
        var worn = e.Wearing.Count > 0 ? Worn(e.Wearing) : extras.TryGetValue("wearing", out var authoredWorn) ? authoredWorn : "";
        // Hair chosen on the entity overrides the rig's fixed extra the same way.
        var hair = e.Hair.Length > 0 ? e.Hair : extras.TryGetValue("hair", out var authoredHair) ? authoredHair : "";
        var pose = e.Pose.Length > 0 ? e.Pose.Replace('_', ' ') : "standing";
        var look = new StringBuilder(desc);
        if (hair.Length > 0) look.Append(look.Length > 0 ? ", " : "").Append(hair);
        if (worn.Length > 0) look.Append(look.Length > 0 ? ", wearing " : "wearing ").Append(worn);
        if (pose.Length > 0) look.Append(look.Length > 0 ? ", " : "").Append(pose);
        // "composed" is the default and adds nothing; any other mood reads as, say, "tall,
        // standing, looking embarrassed".
        if (mood != "composed") look.Append(", looking ").Append(mood);
        return new Dictionary<string, string>
        {
            ["desc"]     = desc,
            ["hair"]     = hair,
            ["wearing"]  = worn,
            ["posture"]  = pose,
            ["mood"]     = mood,
            ["watching"] = Watching(world, e),
            ["look"]     = look.ToString(),
        };
    }

    /// <summary>One entry per outfit slot, "head: a bow; torso: a grey
    /// dress", in the conventional slot order; a lone "all" slot reads as
    /// bare prose.</summary>
    private static string Worn(IReadOnlyDictionary<string, string> slots)
    {
        // "all" is bare prose only when it is the lone slot; beside other slots it is listed at
        // its sort position without a label.
        if (slots.TryGetValue("all", out var all) && slots.Count == 1) return all;
        string[] order = ["head", "torso", "legs", "feet", "hands"];

        // A slot name absent from the conventional order sorts after it, by name.
        var names = new List<string>(slots.Keys);
        names.Sort((a, b) =>
        {
            var ia = Array.IndexOf(order, a);
            var ib = Array.IndexOf(order, b);
            // Unknown slots share the index past the end, so they follow every known slot and
            // break ties by ordinal name.
            if (ia < 0) ia = order.Length;
            if (ib < 0) ib = order.Length;
            return ia == ib ? string.CompareOrdinal(a, b) : ia.CompareTo(ib);
        });

        var parts = new List<string>(names.Count);
        foreach (var name in names)
            parts.Add(name == "all" ? slots[name] : name + ": " + slots[name]);
        return string.Join("; ", parts);
    }

    /// <summary>The strongest emotion at or above the composure line, as
    /// the model names it ("embarrassed"), or the composed default.</summary>
    public static string Mood(Entity e, double time)
    {
        // The composure line is 0.25: a level of exactly 0.25 counts, and on equal levels the
        // earlier name in Feelings.Names stays.
        var best = ""; var bestLevel = 0.25f;
        foreach (var name in Feelings.Names(e))
        {
            var level = Feelings.Level(e, name, time);
            if (level >= bestLevel) { best = name; bestLevel = level; }
        }
        // Underscores become spaces, so "ill_at_ease" reads "ill at ease".
        return best.Length > 0 ? best.Replace('_', ' ') : "composed";
    }

    /// <summary>The name of whom this entity's gaze rests on, or empty when
    /// it watches nobody, or its target is missing or hidden.</summary>
    private static string Watching(World.World? world, Entity e)
    {
        var target = World.Gaze.Target(e);
        if (target.Length == 0) return "";
        var t = world?.Get(target);
        // A hidden target is not named, so a prompt never reveals whom the entity watches behind
        // cover.
        return t != null && !t.Hidden ? NpcPromptRenderer.Name(t) : "";
    }
}
