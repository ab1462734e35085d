/*
 * Checks FileBundles. Open compiles a cartridge's drama sources and serves its assets, and
 * Discover lists the cartridge folders under a set of roots. The default folder under a root is a
 * shared asset folder, not a cartridge.
 */
using System.Text.Json.Nodes;

namespace GameRunner.Tests;

public class BundleFileTests
{
    static readonly string Room = Path.Combine(AppContext.BaseDirectory, "data", "room");

    [Fact]
    public void AFolderOfDramaSourcesBecomesACompiledBundle()
    {
        var root = Directory.CreateTempSubdirectory("bundles").FullName;
        Directory.CreateDirectory(Path.Combine(root, "default"));
        File.WriteAllText(Path.Combine(root, "default", "shared.txt"), "shared");
        // Placed in the root itself, outside both the cartridge folder and default, so it must
        // stay unreachable.
        File.WriteAllText(Path.Combine(root, "secret.txt"), "not an asset");

        var bundle = FileBundles.Open(Path.Combine(Room, "room.drama"), [root]);

        Assert.Equal(("room", "room.drama"), (bundle.Name, Assert.Single(bundle.Sources).Name));
        Assert.Equal("room", (string?)JsonNode.Parse(bundle.Doc)!["id"]);
        // Assets come from the cartridge's folder, then the shared folder; nothing outside them.
        using (var own = bundle.Assets("room.drama")) Assert.NotNull(own);
        using (var shared = new StreamReader(bundle.Assets("shared.txt"))) Assert.Equal("shared", shared.ReadToEnd());
        // A path climbing out of the asset folders gives null, as does a missing file.
        Assert.Null(bundle.Assets("../secret.txt"));
        Assert.Null(bundle.Assets("missing.png"));
    }

    [Fact]
    public void DiscoverFindsEachCartridgeFolderUnderTheRoots()
    {
        var root = Directory.CreateTempSubdirectory("bundles").FullName;
        foreach (var name in new[] { "b_inn", "a_room", "default", "notes" }) Directory.CreateDirectory(Path.Combine(root, name));
        File.Copy(Path.Combine(Room, "room.drama"), Path.Combine(root, "a_room", "room.drama"));
        File.WriteAllText(Path.Combine(root, "b_inn", "inn.drama"), "Game id inn\nfloor box [1, 1, 1]\n");
        File.WriteAllText(Path.Combine(root, "default", "stray.drama"), "Game id stray\n");
        File.WriteAllText(Path.Combine(root, "notes", "readme.txt"), "not a cartridge");

        // Sorted by name, though b_inn was created first. default is skipped though it holds a
        // .drama file, and notes is skipped for having none.
        Assert.Equal(["a_room", "b_inn"], FileBundles.Discover([root]).Select(b => b.Name));
    }
}
