/*
 * Defines the in-memory cartridge model the runner reads from: public metadata, the parsed
 * manifest with its config objects and content tables, a lazily cached render-neutral stage view,
 * shell UI settings and authored controls. Constructors normalize their inputs by trimming
 * strings, substituting empty collections for omitted optional lists and falling back to defaults
 * for blank titles, labels and submit text. GameManifest keeps its content fixed after
 * construction apart from Render, which Restyle replaces, and three properties assignable from
 * inside the assembly. Restyle clears the cached StageManifest so the next Stage read is rebuilt
 * from the new render config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using World;

namespace GameRunner;

/// <summary>Public metadata copied into a playable cartridge header.</summary>
public sealed class CartridgeMetadata
{
    /// <summary>
    /// Title falls back to the untrimmed id when blank; author, version and description are trimmed
    /// directly, so passing null for any of them throws.
    /// </summary>
    public CartridgeMetadata(string id, string title, string author, string version, string description)
    {
        Id = id;
        Title = string.IsNullOrWhiteSpace(title) ? id : title.Trim();
        Author = author.Trim();
        Version = version.Trim();
        Description = description.Trim();
    }

    public string Id { get; }
    public string Title { get; }
    public string Author { get; }
    public string Version { get; }
    public string Description { get; }
}

/// <summary>The parsed cartridge. Everything the runner does traces back to this kernel.</summary>
public sealed class GameManifest
{
    /// <summary>
    /// Programs, Problems and Imported are not constructor inputs; they start empty and are
    /// assigned later from inside the assembly.
    /// </summary>
    public Programs Programs { get; internal set; } = new Programs();
    public IReadOnlyList<string> Problems { get; internal set; } = Array.Empty<string>();
    public ImportedAssets Imported { get; internal set; } = ImportedAssets.For(null);

    public GameManifest(
        CartridgeMetadata cartridge,
        PrefabTable prefabs,
        IReadOnlyDictionary<string, Persona> personas,
        SceneMaker.EnvironmentDef environment,
        string boot,
        string start,
        LlmConfig llm,
        RenderConfig render,
        GridConfig grid,
        UiConfig ui,
        DialogueTiming dialogue,
        IReadOnlyDictionary<string, DuetDef> duets,
        IReadOnlyDictionary<string, ActionSpec> actions,
        IReadOnlyDictionary<string, CueScript> cues,
        IReadOnlyDictionary<string, VfxProgram> vfx,
        IReadOnlyList<UiControl> controls,
        PulseConfig? pulse = null,
        IReadOnlyList<OutcomeDef>? outcomes = null,
        IReadOnlyList<ArcCard>? arc = null,
        IReadOnlyList<PassDef>? passes = null,
        IReadOnlyList<string>? prologue = null,
        IReadOnlyDictionary<string, string>? tags = null,
        string overture = "",
        string skip = "",
        string attract = "",
        string menu = "")
    {
        Overture = overture;
        Skip = skip;
        Attract = attract;
        Menu = menu;
        Tags = tags ?? new Dictionary<string, string>();
        Outcomes = outcomes ?? Array.Empty<OutcomeDef>();
        Arc = arc ?? Array.Empty<ArcCard>();
        Passes = passes ?? Array.Empty<PassDef>();
        // Prologue reads Passes, so Passes must be assigned first; without an explicit prologue it
        // lists every pass id in pass order.
        Prologue = prologue ?? Passes.Select(x => x.Id).ToList();
        Cartridge = cartridge;
        Prefabs = prefabs;
        Personas = personas;
        Environment = environment;
        Boot = boot;
        Start = start;
        Llm = llm;
        Render = render;
        Grid = grid;
        Ui = ui;
        Dialogue = dialogue;
        Duets = duets;
        Actions = actions;
        Cues = cues;
        Vfx = vfx;
        Controls = controls;
        Pulse = pulse;
    }

    public CartridgeMetadata Cartridge { get; }
    public string Title => Cartridge.Title;
    public PrefabTable Prefabs { get; }
    public IReadOnlyDictionary<string, Persona> Personas { get; }
    public SceneMaker.EnvironmentDef Environment { get; }
    public string Boot { get; }
    public string Start { get; }
    public string Skip { get; }
    /// <summary>
    /// SceneKey joins the cartridge id and boot entry with a colon, e.g. id "demo" and boot "intro"
    /// give "demo:intro"; EpisodeBucket instead passes "demo_intro" through Ids.Slug with "episode"
    /// as the second argument.
    /// </summary>
    public string SceneKey => Cartridge.Id + ":" + Boot;
    public string EpisodeBucket => Ids.Slug(Cartridge.Id + "_" + Boot, "episode");
    public LlmConfig Llm { get; }
    public RenderConfig Render { get; private set; }
    public GridConfig Grid { get; }
    public UiConfig Ui { get; }
    public DialogueTiming Dialogue { get; }
    public IReadOnlyDictionary<string, DuetDef> Duets { get; }
    public IReadOnlyDictionary<string, ActionSpec> Actions { get; }
    public IReadOnlyDictionary<string, CueScript> Cues { get; }
    public IReadOnlyDictionary<string, VfxProgram> Vfx { get; }
    public IReadOnlyList<UiControl> Controls { get; }
    public PulseConfig? Pulse { get; }
    public IReadOnlyList<OutcomeDef> Outcomes { get; }
    public IReadOnlyList<ArcCard> Arc { get; }
    public IReadOnlyList<PassDef> Passes { get; }
    public IReadOnlyList<string> Prologue { get; }
    public string Overture { get; }
    public string Attract { get; }
    public string Menu { get; }
    public IReadOnlyDictionary<string, string> Tags { get; }

    /// <summary>
    /// Resolves a dotted path against a prefab's component values: the first segment picks a
    /// component of the entity's definition and each later segment steps into a map. Returns null
    /// if the entity, the component or any key is missing, or if a value before the last segment is
    /// not a map. For example "body.color.r" reads component "body", then key "color", then key
    /// "r".
    /// </summary>
    public SceneMaker.SceneValue? Field(string entity, string path)
    {
        if (!Prefabs.Defs.TryGetValue(entity, out var def)) { return null; }
        var parts = path.Split('.');
        if (!def.Components.TryGetValue(parts[0], out var value)) { return null; }
        for (var i = 1; i < parts.Length; i++)
        {
            if (value.Kind != SceneMaker.SceneValueKind.Map || !value.AsMap.TryGetValue(parts[i], out value)) { return null; }
        }
        return value;
    }

    public void Restyle(RenderStyle style)
    {
        // Clearing _stage after replacing Render is required; without it Stage would keep
        // returning a manifest built from the old render config.
        Render = Render.Restyled(style);
        _stage = null;
    }

    /// <summary>
    /// Cache behind Stage, built on first read from the current Render, Environment, Vfx and prefab
    /// materials and reset to null by Restyle. A new instance appears only after a restyle, so
    /// comparing Stage by identity tells a consumer whether the visuals changed.
    /// </summary>
    private StageManifest? _stage;

    /// <summary>Render-neutral visuals: what any retained runner correlates to native objects.</summary>
    public StageManifest Stage => _stage ??= new StageManifest(Render, Environment, Vfx, Prefabs.Materials);
}

/// <summary>The render-neutral half of a cartridge: styled config + environment/materials/VFX.
/// A retained runner diffs this by identity and mirrors it into its own voice; no draws.</summary>
public sealed class StageManifest
{
    /// <summary>
    /// Only stores the references it is given, so the stage shares its dictionaries with the
    /// manifest that built it.
    /// </summary>
    public StageManifest(RenderConfig render, SceneMaker.EnvironmentDef environment,
        IReadOnlyDictionary<string, VfxProgram> vfx, IReadOnlyDictionary<string, SceneMaker.MaterialDef> materials)
    {
        Render = render;
        Environment = environment;
        Vfx = vfx;
        Materials = materials;
    }

    public RenderConfig Render { get; }
    public SceneMaker.EnvironmentDef Environment { get; }
    public IReadOnlyDictionary<string, VfxProgram> Vfx { get; }
    public IReadOnlyDictionary<string, SceneMaker.MaterialDef> Materials { get; }
}

/// <summary>The game's shell chrome + DOM overlay: which surfaces it shows. The runner mounts
/// and content-diffs a keyboard-signal div for the authored controls; the SHELL paints.</summary>
public sealed class UiConfig
{
    /// <summary>
    /// Stores its arguments unchanged; unlike the other constructors here it trims nothing,
    /// including the wordmark.
    /// </summary>
    public UiConfig(bool slashCommands, bool hints, bool input, Rgba bubbleBackground, Rgba bubbleText, Rgba bubbleBorder, string wordmark = "")
    {
        SlashCommands = slashCommands;
        Hints = hints;
        Input = input;
        BubbleBackground = bubbleBackground;
        BubbleText = bubbleText;
        BubbleBorder = bubbleBorder;
        Wordmark = wordmark;
    }

    public bool SlashCommands { get; }
    public bool Hints { get; }
    public bool Input { get; }
    public Rgba BubbleBackground { get; }
    public Rgba BubbleText { get; }
    public Rgba BubbleBorder { get; }
    /// <summary>Blurb wordmark override; "" = the host falls back to its own title.</summary>
    public string Wordmark { get; }
}

/// <summary>A game-authored action control that speaks through the host-supplied IO overlay.</summary>
public sealed class UiControl
{
    public UiControl(string id, string label, string verb, string target, string obj, string cond,
        UiControlKind kind = UiControlKind.Button, string bind = "", string field = "",
        string placeholder = "", string submit = "", int rows = 5)
    {
        Id = id;
        // Label falls back to the raw verb when blank, before Verb itself is trimmed, so a label
        // taken from the verb can keep surrounding spaces.
        Label = string.IsNullOrWhiteSpace(label) ? verb : label.Trim();
        Verb = verb.Trim();
        Target = target.Trim();
        // A blank object or condition becomes null rather than empty, so presence is tested with
        // null checks; a present condition is kept untrimmed.
        Object = string.IsNullOrWhiteSpace(obj) ? null : obj.Trim();
        Cond = string.IsNullOrWhiteSpace(cond) ? null : cond;
        Kind = kind;
        Bind = bind.Trim();
        Field = field.Trim();
        Placeholder = placeholder.Trim();
        // Submit defaults to "Set" and Rows is clamped to 2 through 12, e.g. rows 0 becomes 2 and
        // rows 40 becomes 12.
        Submit = string.IsNullOrWhiteSpace(submit) ? "Set" : submit.Trim();
        Rows = Math.Clamp(rows, 2, 12);
    }

    public string Id { get; }
    public string Label { get; }
    public string Verb { get; }
    public string Target { get; }
    public string? Object { get; }
    public string? Cond { get; }
    public UiControlKind Kind { get; }
    public string Bind { get; }
    public string Field { get; }
    public string Placeholder { get; }
    public string Submit { get; }
    public int Rows { get; }
    public bool Multiline => Kind == UiControlKind.TextArea;
}

/// <summary>
/// Pairs cartridge metadata with a list of prefab strings, holding none of the parsed content.
/// </summary>
public sealed class CartridgeHeader
{
    public CartridgeHeader(CartridgeMetadata cartridge, IReadOnlyList<string> prefabs)
    {
        Cartridge = cartridge;
        Prefabs = prefabs;
    }

    public CartridgeMetadata Cartridge { get; }
    public IReadOnlyList<string> Prefabs { get; }
}
