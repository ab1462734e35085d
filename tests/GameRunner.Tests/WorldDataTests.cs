/*
 * Checks DataValues encoding, decoding and validation of SceneValue trees, and reading entity ids.
 * It also checks SpawnRecord text round trips, ScriptSource reading of formulas, templates and
 * scalars, Ids slugging and hashing, and how CueLines flattens a cue's lines and bindings.
 */
using SceneMaker;
using World;

namespace GameRunner.Tests;

public class WorldDataTests
{
    [Fact]
    public void Data_values_encode_and_decode()
    {
        var value = SceneValue.Map(new Dictionary<string, SceneValue>
        {
            ["name"] = SceneValue.String("Zoë \"the\" <cook>"),
            ["hp"] = SceneValue.Number(0.1),
            ["level"] = SceneValue.Number(3),
            ["ok"] = SceneValue.Bool(true),
            ["none"] = SceneValue.Null(),
            ["tags"] = SceneValue.List([SceneValue.String("a"), SceneValue.Number(-2.5)]),
        });
        var text = DataValues.Encode(value);
        // Keys keep their insertion order, 3 is written without a fraction, and inner quotes are
        // escaped while '<' is left as it is.
        Assert.Equal("""{"name":"Zoë \"the\" <cook>","hp":0.1,"level":3,"ok":true,"none":null,"tags":["a",-2.5]}""", text);
        // Decoding and encoding again reproduces the same text.
        Assert.Equal(text, DataValues.Encode(DataValues.Decode(text)));
        Assert.Equal("3", DataValues.Text(value.AsMap["level"]));
        Assert.Equal("""["a",-2.5]""", DataValues.Text(value.AsMap["tags"]));
        // Null has empty text.
        Assert.Equal("", DataValues.Text(value.AsMap["none"]));
    }

    [Fact]
    public void What_is_not_data_is_refused()
    {
        Assert.Throws<FormatException>(() => DataValues.Decode("hello there"));
        // NaN cannot be written as data, so Validate refuses it.
        Assert.Throws<FormatException>(() => DataValues.Validate(SceneValue.List([SceneValue.Number(double.NaN)])));
        // A map holding a "$cel" key is a formula, not data, and is refused even when it is
        // nested.
        Assert.Throws<FormatException>(() => DataValues.Validate(SceneValue.Map(new Dictionary<string, SceneValue>
            { ["x"] = SceneValue.Map(new Dictionary<string, SceneValue> { ["$cel"] = SceneValue.String("state('a', 'b')") }) })));
        // Valid nested data passes without throwing.
        DataValues.Validate(DataValues.Decode("""{"a":[1,{"b":null}]}"""));
    }

    [Theory]
    [InlineData("\"npc\"", "npc")]
    [InlineData("""{"id":"npc","name":"Ned"}""", "npc")]
    [InlineData("3", "")]
    public void Entity_ids_are_read_from_ids_and_references(string data, string id) =>
        Assert.Equal(id, DataValues.EntityId(DataValues.Decode(data)));

    [Fact]
    public void Spawn_records_round_trip_their_text()
    {
        var record = new SpawnRecord("chair", "chair2", "room", new Vec3(1, 0, -2), new Vec3(0, 90, 0), 0.5f, "rug");
        Assert.Equal(record, SpawnRecord.Parse(record.Encode()));
        // A bare prefab id parses, with its spaces trimmed and every other field at its default.
        Assert.Equal(new SpawnRecord("chair", null, "", null, null, null, ""), SpawnRecord.Parse(" chair "));
        Assert.Equal("cup", SpawnRecord.Parse("""{"id":"cup"}""").Prefab);
        // Decode with the text "seat9" and the prefab "chair" gives "seat9" as the id.
        Assert.Equal("seat9", SpawnRecord.Decode("seat9", "chair").Id);
    }

    [Theory]
    [InlineData("""{"$cel":"a + 1"}""", "a + 1", "{{a + 1}}", true)]
    [InlineData("""{"$template":"Hi {{name}}"}""", "Hi {{name}}", "Hi {{name}}", false)]
    [InlineData("\"plain\"", "plain", "plain", false)]
    [InlineData("2.5", "2.5", "2.5", false)]
    [InlineData("[1]", "-", "", false)]
    public void Script_sources_read_formulas_templates_and_scalars(string data, string text, string template, bool cel)
    {
        var value = DataValues.Decode(data);
        Assert.Equal(text, ScriptSource.Text(value, "-"));
        Assert.Equal(template, ScriptSource.Template(value));
        Assert.Equal(cel, ScriptSource.TryCel(value, out _));
    }

    [Fact]
    public void Ids_slug_like_the_compiler_and_hash_stably()
    {
        Assert.Equal("big_door", Ids.Slug(" Big Door! ", "x"));
        // When nothing is left to slug, the fallback is returned.
        Assert.Equal("x", Ids.Slug("!!", "x"));
        // FNV-1a 64 of "a": the same in every run.
        Assert.Equal(0xaf63dc4c8601ec8cUL, Ids.Hash("a"));
    }

    [Fact]
    public void Cue_lines_flatten_tracks_and_fallbacks()
    {
        var fallback = new CueLine();
        var wait = new CueLine { Await = new CueAwait { As = "scene", ErrorAs = "why", Else = [fallback] } };
        var again = new CueLine { Await = new CueAwait { As = "scene" } };
        var track = new CueLine();
        var cue = new CueScript { Id = "c", Lines = [wait, again], Tracks = [new CueTrack { Id = "npc", Lines = [track] }] };
        // Lines are flattened depth-first: each line is followed by its Else fallbacks, and the
        // track lines come after the cue's own.
        Assert.Equal([wait, fallback, again, track], CueLines.All(cue));
        // Bindings collect the As and ErrorAs names, and "scene" appears once even though two
        // awaits bind it.
        Assert.Equal(["scene", "why"], CueLines.Bindings(cue));
    }
}
