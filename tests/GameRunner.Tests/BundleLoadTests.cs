/*
 * Loads the room cartridge through FileBundles, CartridgeJson and CartridgeCatalog, then runs
 * author passes through GamePreparation with a transport that answers every LLM request with one
 * fixed drama layer. Elder builds the sources, the authored manifest, the services and that
 * transport. A prologue pass completes before play; with an overture the pass result arrives
 * later, through the progress object. The transport keeps the last user message so a test can
 * check which brief was sent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Drama;
using TalkyLlm;

namespace GameRunner.Tests;

public class BundleLoadTests
{
    static readonly string Room = Path.Combine(AppContext.BaseDirectory, "data", "room");

    [Fact]
    public void TheRoomFolderLoadsAsAGame()
    {
        // Open also accepts the cartridge folder itself, here with no shared roots.
        var bundle = FileBundles.Open(Room, []);

        var game = CartridgeJson.Load(bundle.Doc, bundle.Name, bundle.Assets);

        Assert.Equal(("room", "A Room for the Night"), (game.Cartridge.Id, game.Title));
        Assert.Empty(game.Problems);
    }

    [Fact]
    public void TheCatalogListsEachCartridgeAndWhyOneCannotPlay()
    {
        var root = Directory.CreateTempSubdirectory("catalog").FullName;
        Directory.CreateDirectory(Path.Combine(root, "inn"));
        Directory.CreateDirectory(Path.Combine(root, "wreck"));
        File.Copy(Path.Combine(Room, "room.drama"), Path.Combine(root, "inn", "room.drama"));
        // This source opens a cue with no Cue end; its catalog row stays but is disabled, with an
        // error that begins with its file name.
        File.WriteAllText(Path.Combine(root, "wreck", "wreck.drama"), "Cue start boot\nStage narrate Hello\n");

        var rows = CartridgeCatalog.Catalog(FileBundles.Discover([root]));

        Assert.Equal([("inn", true), ("wreck", false)], rows.Select(r => (r.Bundle.Name, r.Enabled)));
        Assert.Equal(("A Room for the Night", null), (rows[0].Header!.Cartridge.Title, rows[0].Error));
        Assert.StartsWith("wreck.drama:", rows[1].Error);
        // Find matches the cartridge id room, not the folder name inn.
        Assert.Same(rows[0].Bundle, CartridgeCatalog.Find(rows.Select(r => r.Bundle), "room"));
    }

    /// <summary>The room with one author pass, and services whose LLM answers it with <paramref name="drama"/>.</summary>
    static (List<DramaSource>, GameManifest, TalkyGameServices, LayerWriter) Elder(string drama, string game = "")
    {
        // The pass text starts with a blank line, so a game line passed in ends on its own line
        // ahead of the pass block.
        var sources = FileBundles.ReadDirectory(Room).Append(new DramaSource("pass.drama", game + """

            Pass start elder
            Pass label "Elder"
            Pass author "Make Mara older."
            Pass end
            """)).ToList();
        var llm = new LayerWriter(drama);
        // The options route LLM calls through the LayerWriter transport, so the pass gets its
        // fixed reply.
        return (sources, PassRunner.Load(sources, [], "room", _ => null!).Game, TalkyGameServices.FromEnvironment(
            new TalkyGameOptions("tests") { ServerUrl = "http://127.0.0.1:9/", PlayerToken = "local", Transport = llm }), llm);
    }

    [Fact]
    public async Task AProloguePassWritesItsLayerThroughTheLlm()
    {
        var (sources, authored, talky, llm) = Elder("Override mara name \"Mara the Elder\"");
        using var services = talky;
        using var preparation = new GamePreparation(sources, authored, talky, _ => null!, 7);

        // Wanted reports that the authored pass should run with these online services.
        Assert.True(PassRunner.Wanted(authored, talky));
        var result = await preparation.PrepareAsync();

        Assert.Equal((1, 1, "Elder"), (preparation.Completed, preparation.Total, preparation.Label));
        var layer = Assert.Single(result.Layers);
        // The reply's drama becomes the layer source with an @layer 1 header and a trailing
        // newline added.
        Assert.Equal(("elder", "@layer 1\nOverride mara name \"Mara the Elder\"\n"), (layer.Pass, layer.Source));
        Assert.Equal("Mara the Elder", result.Manifest.Field("mara", "name")!.AsString);
        // The brief sent is the pass's author text.
        Assert.Equal("Make Mara older.", llm.Brief);
        // Offline there is no LLM to author with, so a new game starts as authored.
        using var offline = TalkyGameServices.Offline(new TalkyGameOptions("tests"));
        Assert.False(PassRunner.Wanted(authored, offline));
    }

    [Fact]
    public async Task WithAnOvertureTheLlmPassLandsWhileItPlays()
    {
        var (sources, authored, talky, _) = Elder("mara data.mood \"wistful\"", "Game overture goodnight");
        using var services = talky;
        using var preparation = new GamePreparation(sources, authored, talky, _ => null!, 7);

        var gating = await preparation.PrepareAsync();
        // With an overture the gating step returns no layers; the pass goes on after
        // BeginOverture.
        var progress = preparation.BeginOverture(gating);
        // A wait on mara's data.mood that stays incomplete until the pass layer lands.
        var mood = progress.WaitAsync("mara", "data.mood", CancellationToken.None);
        Assert.Equal((true, 0, false), (preparation.Overture, gating.Layers.Count, mood.IsCompleted));
        var result = await preparation.FinishAsync(gating);

        // The layer wrote the field that was awaited.
        Assert.Equal("wistful", (await mood)!.AsString);
        Assert.Equal("elder", Assert.Single(result.Layers).Pass);
    }

    /// <summary>The LLM server's generate route, answering every pass with one fixed layer.</summary>
    sealed class LayerWriter(string drama) : ITalkyLlmTransport
    {
        public string Brief { get; private set; } = "";

        /// <summary>
        /// Keeps the last user message as the brief and answers 200 with a completed status whose
        /// text is the JSON object {"drama": ...}.
        /// </summary>
        public Task<TalkyLlmTransportResponse> SendAsync(TalkyLlmTransportRequest request, CancellationToken cancellationToken)
        {
            var messages = JsonNode.Parse(request.Body)!["messages"]!.AsArray();
            Brief = (string)messages.Last(m => (string?)m!["role"] == "user")!["content"]!;
            var text = JsonSerializer.Serialize(new { drama });
            return Task.FromResult(new TalkyLlmTransportResponse(200,
                new JsonObject { ["status"] = "completed", ["text"] = text }.ToJsonString()));
        }
    }
}
