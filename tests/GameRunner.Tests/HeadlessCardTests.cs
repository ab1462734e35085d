/*
 * Validates a core card for mara and a first layer over it. Then checks that a core beginning with
 * an @layer header, and a layer that describes a different entity, are each refused with
 * InvalidOperationException.
 */
namespace GameRunner.Tests;

/// <summary>Character cards checked the way the authoring tools check them: compiled, staged in a
/// throwaway game and linted.</summary>
public class HeadlessCardTests
{
    const string Core = """
        mara name "Mara"
        mara desc "The innkeeper, sleeves rolled, a ring of keys at her belt."
        mara prompt You are Mara, who keeps a small inn at the edge of the moor.
        """;

    [Fact]
    public void ACoreCardAndItsFirstLayerValidate()
    {
        var core = CharacterCardValidator.Core(Core, "mara");
        // Layer is checked against the validated core, not the raw text.
        var layer = CharacterCardValidator.Layer(core, "@layer 1\nmara state.room_given false\n");

        Assert.Equal(("mara", "mara"), (core.Id, layer.Id));
        // The returned layer keeps its @layer header at the start of its text.
        Assert.StartsWith("@layer 1", layer.Drama);
    }

    [Fact]
    public void ALayeredCoreAndALayerOfAnotherEntityAreRejected()
    {
        var core = CharacterCardValidator.Core(Core, "mara");

        // A core card may not carry a layer header at all.
        Assert.Contains("core cards must not declare a layer",
            Assert.Throws<InvalidOperationException>(() => CharacterCardValidator.Core("@layer 1\n" + Core)).Message);
        // A layer over mara's core that names tobin is refused as an invalid game layer.
        Assert.StartsWith("Invalid game layer",
            Assert.Throws<InvalidOperationException>(() => CharacterCardValidator.Layer(core, "@layer 1\ntobin name \"Tobin\"\n")).Message);
    }
}
