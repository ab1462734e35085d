using System.Text.Json;
using System.Text.Json.Serialization;
using SceneMaker;

namespace World;

/// <summary>
/// One placed prefab: the prefab, the id the instance takes (the prefab's own id when null), the
/// entity it is parented to, where it stands and faces, its fade-in seconds, and the support it
/// rests on. Written as text either as a bare prefab name or as a map
/// <c>{prefab, id, parent, pos, rot, tn, support}</c>, the shape of a cue's <c>add</c>; a snapshot
/// stores it as that text.
/// </summary>
[JsonConverter(typeof(Json))]
public sealed record SpawnRecord(string Prefab, string? Id, string Parent, Vec3? Pos, Vec3? Rot, float? Tn, string Support)
{
    /// <summary>Reads the text form; a map without a prefab takes its id as the prefab.</summary>
    public static SpawnRecord Parse(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.StartsWith('{')) return new SpawnRecord(trimmed, null, "", null, null, null, "");
        var value = DataValues.Decode(trimmed);
        if (value.Kind != SceneValueKind.Map) throw new FormatException("spawn record must be a map");
        var map = value.AsMap;
        var id = Str(map, "id");
        var prefab = Str(map, "prefab");
        return new SpawnRecord(prefab.Length > 0 ? prefab : id, id.Length > 0 ? id : null, Str(map, "parent"),
            Vector(map, "pos"), Vector(map, "rot"),
            map.TryGetValue("tn", out var tn) && tn.Kind == SceneValueKind.Number ? (float)tn.AsNumber : null,
            Str(map, "support"));
    }

    /// <summary>The record a Spawn event carries; its actor is the instance id.</summary>
    public static SpawnRecord Decode(string actor, string value)
    {
        var record = Parse(value);
        return record.Id is { Length: > 0 } || actor.Length == 0 ? record : record with { Id = actor };
    }

    /// <summary>The map text form, with only the fields that are set.</summary>
    public string Encode()
    {
        var map = new Dictionary<string, SceneValue>(StringComparer.Ordinal) { ["prefab"] = SceneValue.String(Prefab) };
        if (Id != null) map["id"] = SceneValue.String(Id);
        if (Parent.Length > 0) map["parent"] = SceneValue.String(Parent);
        if (Pos is { } pos) map["pos"] = Vector(pos);
        if (Rot is { } rot) map["rot"] = Vector(rot);
        if (Tn is { } tn) map["tn"] = SceneValue.Number(tn);
        if (Support.Length > 0) map["support"] = SceneValue.String(Support);
        return DataValues.Encode(SceneValue.Map(map));
    }

    private sealed class Json : JsonConverter<SpawnRecord>
    {
        public override SpawnRecord Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            Parse(reader.GetString() ?? "");

        public override void Write(Utf8JsonWriter writer, SpawnRecord value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Encode());
    }

    private static string Str(IReadOnlyDictionary<string, SceneValue> map, string key) =>
        map.TryGetValue(key, out var v) && v.Kind == SceneValueKind.String ? v.AsString : "";

    private static Vec3? Vector(IReadOnlyDictionary<string, SceneValue> map, string key)
    {
        if (!map.TryGetValue(key, out var v) || v.Kind != SceneValueKind.List || v.AsList.Count == 0) return null;
        double At(int i) => i < v.AsList.Count ? v.AsList[i].NumberOr(0) : 0;
        return new Vec3(At(0), At(1), At(2));
    }

    private static SceneValue Vector(Vec3 v) =>
        SceneValue.List([SceneValue.Number(v.X), SceneValue.Number(v.Y), SceneValue.Number(v.Z)]);
}
