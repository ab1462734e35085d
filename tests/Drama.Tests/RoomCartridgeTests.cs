using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Drama;

namespace Drama.Tests;

public class RoomCartridgeTests
{
    [Fact]
    public void TheRoomCartridgeCompiles()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "data", "room");
        var sources = Directory.GetFiles(folder, "*.drama").Order(StringComparer.Ordinal)
            .Select(path => new DramaSource(Path.GetFileName(path), File.ReadAllText(path)));
        var built = DramaCompiler.CompileCartridge(sources, "room");
        Assert.True(built.Succeeded, string.Join("\n", built.Problems));
        var cart = built.Cart;
        Assert.Equal("room", built.Id);
        Assert.Equal("opening", built.Start);
        Assert.Equal(["mara", "tobin"], cart["personas"]!.AsObject().Select(x => x.Key));
        Assert.Equal("player", (string)cart["prefabs"]!["player"]!["controller"]!);
        Assert.Equal("Evening, traveller. Come in out of the wind.", (string)cart["cues"]!["opening"]!.AsArray()[^2]!["mara"]!);
        var action = cart["personas"]!["mara"]!["actions"]![0]!;
        Assert.Equal("let_room", (string)action["id"]!);
        Assert.Equal("state(actor, 'room_given') != true && state(actor, 'annoyed') != true", (string)action["if"]!["$cel"]!);
        Assert.Equal("""[{"subject":{"role":"actor"},"verb":"state.room_given","args":[true]}]""", action["effects"]!.ToJsonString(DramaJson.Compact));
        var outcome = Assert.Single(cart["outcomes"]!.AsArray())!;
        Assert.Equal("goodnight", (string)outcome["cue"]!);
        Assert.Equal("state('mara', 'room_given') == true", (string)outcome["when"]!["$cel"]!);
        Assert.NotNull(cart["cues"]!["goodnight"]);
    }
}
