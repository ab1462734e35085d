using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Drama;
using TalkyLlm;

namespace GameRunner;

/// <summary>
/// One new game's run of the cartridge's prologue passes, in prologue order, each writing one
/// layer over the cartridge's sources and everything written before it. An assign pass hands out
/// profiles and a roll pass draws its cast, both from the seed; an author pass asks the LLM for
/// its layer. Without an overture the whole prologue runs before play (<see cref="PrepareAsync"/>).
/// With one, only the passes before the first that asks the LLM run first; the overture then
/// plays while the rest run (<see cref="FinishAsync"/>), each layer landing in the overture's
/// <see cref="PassProgress"/> as it is written.
/// </summary>
public sealed class GamePreparation : IDisposable
{
    private const string Schema = """{"type":"object","properties":{"drama":{"type":"string"}},"required":["drama"],"additionalProperties":false}""";
    private readonly IReadOnlyList<DramaSource> _sources;
    private readonly GameManifest _authored;
    private readonly TalkyGameServices _talky;
    private readonly Func<string, Stream> _assets;
    private readonly CancellationTokenSource _cancel = new();
    // Pass layers sit above every authored layer, the first pass's lowest.
    private readonly int _base;
    private PassProgress? _progress;
    private string _label;
    private int _completed;
    private volatile bool _skipped;

    public GamePreparation(IReadOnlyList<DramaSource> sources, GameManifest authored, TalkyGameServices talky,
        Func<string, Stream> assets, long seed)
    {
        _sources = sources;
        _authored = authored;
        _talky = talky;
        _assets = assets;
        Seed = seed;
        Overture = authored.Overture.Length > 0;
        _base = sources.Select(LayerOf).DefaultIfEmpty(0).Max() + 1;
        _label = authored.Prologue.Count > 0 ? Find(authored.Prologue[0])?.Label ?? "" : "";
    }

    /// <summary>The label of the pass running now, or of the last one run.</summary>
    public string Label => Volatile.Read(ref _label);
    public int Completed => Volatile.Read(ref _completed);
    public int Total => _authored.Prologue.Count;
    public long Seed { get; }
    /// <summary>The cartridge has an overture to play while the later passes run.</summary>
    public bool Overture { get; }
    /// <summary>The player skipped the overture; the passes still run to their end.</summary>
    public bool Skipped => _skipped;

    /// <summary>The prologue, or with an overture its passes that run before it.</summary>
    public async Task<PassResult> PrepareAsync()
    {
        var start = new PassResult(Array.Empty<PassLayer>(),
            DramaCompiler.CompileCartridge(_sources, _authored.Cartridge.Id), _authored);
        return await RunAsync(start, Overture ? Gating() : Total, null).ConfigureAwait(false);
    }

    /// <summary>What the overture's world waits on: the layers still to come land here.</summary>
    public PassProgress BeginOverture(PassResult gating)
    {
        return _progress = new PassProgress(gating.Manifest, landed =>
            PassRunner.Load(_sources, gating.Layers.Concat(landed).ToList(), _authored.Cartridge.Id, _assets).Game);
    }

    /// <summary>The passes after <paramref name="gating"/>; the overture's waits end with them.</summary>
    public async Task<PassResult> FinishAsync(PassResult gating)
    {
        try { return await RunAsync(gating, Total, _progress).ConfigureAwait(false); }
        finally { _progress?.Finished(); }
    }

    public void Skip() => _skipped = true;

    /// <summary>Stops the run after the pass in flight; an LLM call in flight is cancelled.</summary>
    public void Dispose() => _cancel.Cancel();

    private async Task<PassResult> RunAsync(PassResult current, int until, PassProgress? progress)
    {
        var token = _cancel.Token;
        for (var index = current.Layers.Count; index < until; index++)
        {
            token.ThrowIfCancellationRequested();
            var id = _authored.Prologue[index];
            var pass = Find(id) ?? throw new FormatException($"prologue names no pass '{id}'");
            Volatile.Write(ref _label, pass.Label);
            var layer = await LayerAsync(pass, current, _base + index, token).ConfigureAwait(false);
            var layers = current.Layers.Append(layer).ToList();
            var (cartridge, game) = PassRunner.Load(_sources, layers, _authored.Cartridge.Id, _assets);
            current = new PassResult(layers, cartridge, game);
            progress?.Landed(layer);
            Interlocked.Increment(ref _completed);
        }
        return current;
    }

    /// <summary>How many leading prologue passes run without the LLM.</summary>
    private int Gating()
    {
        var index = 0;
        while (index < Total && Find(_authored.Prologue[index]) is not { Author.Length: > 0 }) index++;
        return index;
    }

    private PassDef? Find(string id) => _authored.Passes.FirstOrDefault(p => p.Id == id);

    private async Task<PassLayer> LayerAsync(PassDef pass, PassResult current, int layer, CancellationToken token)
    {
        if (pass.Assign is not null) return ProfileAssignments.Layer(current.Manifest, pass, layer, Seed);
        if (pass.Roll is { } roll) return Roll(current.Manifest, pass, roll, layer);
        return new PassLayer(pass.Id, "@layer " + layer.ToString(CultureInfo.InvariantCulture) + "\n"
            + await AuthorAsync(pass, current, token).ConfigureAwait(false) + "\n");
    }

    /// <summary>
    /// Asks the LLM for the lines of an author pass: the brief is the ask; the language reference,
    /// the sources, the layers written so far and the pass's context files are its instruction.
    /// </summary>
    private async Task<string> AuthorAsync(PassDef pass, PassResult current, CancellationToken token)
    {
        var instruction = new StringBuilder()
            .Append("You write one layer of a game in the .drama language; the user's brief says what it adds or changes. ")
            .Append("Answer with the layer's .drama lines in the field drama, without an @layer line. The layer is read ")
            .Append("after the game's sources and the layers below, so write Override before anything they declare that you change.\n\n")
            .Append("# The .drama language\n\n").Append(PassDocs.Language)
            .Append("\n\n# Vocabulary\n\n").Append(PassDocs.Vocabulary)
            .Append("\n\n# The game's sources\n");
        foreach (var source in _sources) instruction.Append("\n## ").Append(source.Name).Append("\n\n").Append(source.Text).Append('\n');
        foreach (var written in current.Layers) instruction.Append("\n## Layer of pass ").Append(written.Pass).Append("\n\n").Append(written.Source).Append('\n');
        foreach (var file in pass.Context)
        {
            using var stream = _assets(file) ?? throw new FileNotFoundException($"pass '{pass.Id}' context file '{file}' is not in the bundle", file);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            instruction.Append("\n# Context file ").Append(file).Append("\n\n").Append(reader.ReadToEnd()).Append('\n');
        }
        var llm = new StructuredTaskLlm("pass", "drama_layer", Schema, instruction.ToString());
        return await llm.AskAsync(_talky.Llm, _authored.Llm.Pass(pass.Id),
            "pass:" + pass.Id + ":" + Seed.ToString(CultureInfo.InvariantCulture), pass.Author, Lines, token).ConfigureAwait(false);
    }

    /// <summary>The drama field of the reply, cut from its first '{' to its last '}'.</summary>
    private static string Lines(string reply)
    {
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        try
        {
            if (start >= 0 && end > start && JsonNode.Parse(reply[start..(end + 1)])?["drama"] is JsonValue value
                && value.TryGetValue(out string? drama) && drama.Trim().Length > 0)
                return drama;
        }
        catch (JsonException error) { throw new FormatException("pass response was not JSON", error); }
        throw new FormatException("pass response needs drama");
    }

    /// <summary>
    /// A roll draws <see cref="RollDef.Take"/> members, then one per extra role, from the pool:
    /// the entities with a persona whose prefab has the pool's path. The members drawn are written
    /// to the pass's data path; the construct block runs once with each slot seat bound to the
    /// member drawn for it; for each cue the pass fills, the cue becomes its once block run once,
    /// then its each block run per member with every slot role bound to that member. Extra roles
    /// are bound to their members in every run.
    /// </summary>
    private PassLayer Roll(GameManifest game, PassDef pass, RollDef roll, int layer)
    {
        var pool = game.Prefabs.Defs.Keys
            .Where(id => game.Personas.ContainsKey(id) && game.Field(id, roll.Pool) is not null)
            .Order(StringComparer.Ordinal).ToList();
        var needed = roll.Take + roll.Extras.Count;
        if (pool.Count < needed)
            throw new InvalidOperationException($"pass '{pass.Id}' draws {needed} from pool '{roll.Pool}', which has {pool.Count}");
        var random = new Prng("roll:" + pass.Id + ":" + Seed.ToString(CultureInfo.InvariantCulture), 11);
        for (var i = 0; i < needed; i++)
        {
            var j = i + (int)(random.Next() * (pool.Count - i));
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        var drawn = pool.Take(roll.Take).ToList();
        var extras = string.Concat(roll.Extras.Select((role, i) => " " + role + "=" + pool[roll.Take + i]));
        var seats = string.Concat(pass.Slots.Values.SelectMany(names => names.Take(roll.Take).Select((seat, i) => " " + seat + "=" + drawn[i])));
        var text = new StringBuilder("@layer ").Append(layer.ToString(CultureInfo.InvariantCulture)).Append("\n\n");
        var dot = pass.Data.IndexOf('.');
        var (entity, path) = (pass.Data[..dot], pass.Data[(dot + 1)..]);
        // A field the game already has is replaced; a new one is added.
        text.Append(game.Field(entity, path) is null ? "" : "Override ").Append(entity).Append(' ').Append(path)
            .Append(' ').Append(JsonSerializer.Serialize(drawn)).Append('\n');
        if (pass.Construct.Length > 0) text.Append("Block run ").Append(pass.Construct).Append(seats).Append(extras).Append('\n');
        foreach (var stamp in pass.Cues)
        {
            text.Append("\nOverride Cue start ").Append(stamp.Cue).Append('\n');
            if (stamp.Once.Length > 0) text.Append("Block run ").Append(stamp.Once).Append(seats).Append(extras).Append('\n');
            if (stamp.Each.Length > 0)
                foreach (var member in drawn)
                    text.Append("Block run ").Append(stamp.Each)
                        .Append(string.Concat(pass.Slots.Keys.Select(role => " " + role + "=" + member))).Append(extras).Append('\n');
            text.Append("Cue end\n");
        }
        return new PassLayer(pass.Id, text.ToString());
    }

    /// <summary>The layer a source declares on its first line (comments and blank lines aside); 0 without one.</summary>
    private static int LayerOf(DramaSource source)
    {
        foreach (var raw in source.Text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
            return line.StartsWith("@layer ", StringComparison.Ordinal)
                && int.TryParse(line[7..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var layer) ? layer : 0;
        }
        return 0;
    }
}
