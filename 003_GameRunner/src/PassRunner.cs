using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drama;
using TalkyLlm;
using World;

namespace GameRunner;

/// <summary>
/// The cartridge's passes seen from outside a run: whether a new game runs them, which layers a
/// recording was played with, and the game those layers make over the cartridge's sources.
/// </summary>
public static class PassRunner
{
    /// <summary>
    /// A new game runs its prologue when it has one and every pass in it can run here: a pass that
    /// authors through the LLM needs a backend, so offline such a prologue is left out and the game
    /// starts as authored.
    /// </summary>
    public static bool Wanted(GameManifest game, TalkyGameServices talky)
        => game.Prologue.Count > 0 && (talky.HasBackend
            || game.Prologue.All(id => game.Passes.FirstOrDefault(p => p.Id == id) is not { Author.Length: > 0 }));

    /// <summary>The layers a recording was played with, in the order they were logged.</summary>
    public static IReadOnlyList<PassLayer> FromEpisode(Episode episode)
        => episode.Records.Select(r => r.Event).Where(e => e.Verb == "Layer")
            .Select(e => new PassLayer(e.Actor, e.Value)).ToList();

    /// <summary>
    /// Compiles the cartridge's sources with the layers over them and loads the result. A layer
    /// that does not compile is refused with the first problem.
    /// </summary>
    public static (DramaCartridge Cartridge, GameManifest Game) Load(IReadOnlyList<DramaSource> sources,
        IReadOnlyList<PassLayer> layers, string name, Func<string, Stream> assets)
    {
        if (sources.Count == 0)
            throw new InvalidOperationException($"'{name}' has no .drama sources to lay passes over");
        var all = sources.Concat(layers.Select((layer, i) => new DramaSource($"pass.{i}.{layer.Pass}.drama", layer.Source))).ToList();
        var cartridge = DramaCompiler.CompileCartridge(all, name);
        if (!cartridge.Succeeded) throw new FormatException(cartridge.Problems[0].ToString());
        return (cartridge, CartridgeJson.Load(cartridge.Canonical(), name, assets));
    }

    /// <summary>The game a recording was played in: the bundle's own, or rebuilt with its layers.</summary>
    public static GameManifest GameFor(Bundle bundle, Episode episode)
    {
        var layers = FromEpisode(episode);
        return layers.Count == 0
            ? CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets)
            : Load(bundle.Sources, layers, bundle.Name, bundle.Assets).Game;
    }
}
