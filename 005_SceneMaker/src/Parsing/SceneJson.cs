/*
 * Turns JSON text, a file or an already-parsed node tree into scene, prefab, material and
 * environment definitions, throwing SceneLoadException with a field-named message on any shape or
 * value it rejects. Load reads the root's name, unit, environment, materials and metadata, then
 * builds the entity tree through ParseEntity, which calls one parser per component and recurses
 * into children. Small helpers (RequireMap, RequireSequence, RequireScalar, ParseDouble) do all
 * shape checks, so every parser fails in the same way. Maps read as handled or as opaque values
 * are reported to JsonAudit.Current, when one is set, before their contents are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace SceneMaker.Parsing;

/// <summary>
/// Reads a JSON scene document: a root map holding a name, unit,
/// environment, materials, metadata and either one entity or a list of
/// entities. Components are plain maps: geometry holds exactly one kind
/// (a model path or a map of dimensions), material is a literal or a named
/// ref, and entities nest via children.
/// </summary>
public static class SceneJson
{
    /// <summary>
    /// Exact, case-sensitive set of the keys ParseGeometry accepts as a geometry kind; a key
    /// outside it fails before ParseGeometryKind is reached.
    /// </summary>
    private static readonly HashSet<string> GeometryNames = new(StringComparer.Ordinal)
    {
        "mesh", "model", "plane", "box", "cylinder", "sphere", "extrude",
        "lathe", "sprite",
    };

    /// <summary>
    /// Slot names in signature order for the primitives, since a JSON map
    /// itself carries none.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> GeometrySlots = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["box"] = ["width", "height", "depth"],
        ["plane"] = ["width", "height"],
        ["sprite"] = ["width", "height"],
        ["cylinder"] = ["radius", "height", "sides"],
        ["sphere"] = ["radius", "segments", "rings"],
    };

    /// <summary>Camera slots in signature order.</summary>
    public static readonly IReadOnlyList<string> CameraSlots = ["fov", "near", "far"];

    /// <summary>
    /// Exposes the same set read-only, so callers see exactly the names ParseGeometry accepts.
    /// </summary>
    public static IReadOnlyCollection<string> GeometryKinds => GeometryNames;

    public static SceneDef Load(string source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // Null is rejected before parsing; the parsed node then goes through the same path as any
        // caller-supplied tree.
        return Load(Nodes.Parse(source));
    }

    public static SceneDef Load(JsonNode node)
    {
        if (node == null) throw new ArgumentNullException(nameof(node));
        // The root must be a map; name and unit default to "scene" and "meters" only when their
        // keys are absent, and a present non-scalar value throws.
        var root = RequireMap(node, "scene root");
        var name = ReadString(root, "name", "scene");
        var unit = ReadString(root, "unit", "meters");
        var environment = ParseEnvironment(root);
        var materials = ParseMaterials(root);
        var flags = ReadSceneMap(root, "metadata");

        EntityDef entity;
        // When both keys exist, "entity" wins and "entities" is never read.
        if (Nodes.Get(root, "entity") is JsonNode at) entity = ParseEntity(at);
        else if (Nodes.Get(root, "entities") is JsonNode many)
            entity = new EntityDef(name, TransformDef.Identity, null, null, null, null, null,
                ParseEntities(many), new Dictionary<string, SceneValue>(StringComparer.Ordinal),
                new List<string>(), BillboardMode.None);
        else throw new SceneLoadException("scene needs 'entity' or 'entities'");

        return new SceneDef(name, unit, environment, materials, entity, flags);
    }

    public static SceneDef LoadFile(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // The whole file is read as text and parsed in one pass.
        return Load(File.ReadAllText(path));
    }

    /// <summary>
    /// A prefabs map: each value is an entity template; a value without an
    /// id takes its key. Given component keys, each template's fields under
    /// those keys are surfaced as entity metadata.
    /// </summary>
    public static IReadOnlyDictionary<string, EntityDef> LoadPrefabs(JsonNode node, IReadOnlyCollection<string>? componentKeys)
    {
        var prefabs = new Dictionary<string, EntityDef>(StringComparer.Ordinal);
        // A non-map input yields an empty dictionary instead of an error, unlike LoadMaterials and
        // LoadEnvironment, which throw.
        if (node is not JsonObject map) return prefabs;
        JsonAudit.Current?.Handled(map);
        // The key is passed as the default id, so a template may omit "id"; its nested children
        // get no default and each still needs its own "id".
        foreach (var pair in map) prefabs[pair.Key] = ParseEntity(pair.Value, pair.Key, componentKeys);
        return prefabs;
    }

    /// <summary>
    /// A cartridge's materials map, in the same vocabulary as a scene's
    /// materials block.
    /// </summary>
    public static IReadOnlyDictionary<string, MaterialDef> LoadMaterials(JsonNode node)
    {
        // The root must be a map; a missing "materials" key yields an empty dictionary.
        return ParseMaterials(RequireMap(node, "cartridge root"));
    }

    public static EnvironmentDef LoadEnvironment(JsonNode node)
    {
        return ParseEnvironment(RequireMap(node, "cartridge root"));
    }

    private static IReadOnlyDictionary<string, MaterialDef> ParseMaterials(JsonObject root)
    {
        var materials = new Dictionary<string, MaterialDef>(StringComparer.Ordinal);
        // An absent block gives an empty dictionary, but a present block that is not a map throws.
        if (Nodes.Get(root, "materials") is not JsonNode defs) return materials;
        var map = RequireMap(defs, "materials");
        JsonAudit.Current?.Handled(map);
        // Each value may be a bare color or a full material map; see ParseMaterial.
        foreach (var pair in map) materials[pair.Key] = ParseMaterial(pair.Value);
        return materials;
    }

    private static EnvironmentDef ParseEnvironment(JsonObject root)
    {
        SkyDef? sky = null;
        AmbientDef? ambient = null;
        SunDef? sun = null;
        FogDef? fog = null;
        // Each of the four parts stays null when its key is absent, so consumers must handle any
        // combination being missing.
        if (Nodes.Get(root, "environment") is JsonNode node)
        {
            var env = RequireMap(node, "environment");
            if (Nodes.Get(env, "sky") is JsonNode skyNode) sky = ParseSky(skyNode);
            if (Nodes.Get(env, "ambient") is JsonNode ambientNode) ambient = ParseAmbient(ambientNode);
            if (Nodes.Get(env, "sun") is JsonNode sunNode) sun = ParseSun(sunNode);
            if (Nodes.Get(env, "fog") is JsonNode fogNode) fog = ParseFog(fogNode);
        }
        return new EnvironmentDef(sky, ambient, sun, fog);
    }

    private static AmbientDef ParseAmbient(JsonNode node)
    {
        // Any non-map, either a hex scalar or a 3- or 4-number list, sets the same color for sky
        // and ground.
        if (node is not JsonObject) { var color = ParseColor(node); return new AmbientDef(color, color); }
        var map = RequireMap(node, "ambient");
        ColorDef? sky = Nodes.Get(map, "sky") is JsonNode s ? ParseColor(s) : null;
        ColorDef? ground = Nodes.Get(map, "ground") is JsonNode g ? ParseColor(g) : null;
        return new AmbientDef(sky, ground);
    }

    private static SunDef ParseSun(JsonNode node)
    {
        var map = RequireMap(node, "sun");
        // Direction stays null when absent; when present it must be a list of exactly three finite
        // numbers.
        Vec3? direction = Nodes.Get(map, "direction") is JsonNode d
            ? ParseVec3(d, "sun.direction") : null;
        ColorDef? color = Nodes.Get(map, "color") is JsonNode c ? ParseColor(c) : null;
        return new SunDef(direction, color);
    }

    private static FogDef ParseFog(JsonNode node)
    {
        var map = RequireMap(node, "fog");
        var fog = new FogDef(
            Nodes.Get(map, "color") is JsonNode c ? ParseColor(c) : null,
            ReadDouble(map, "near", 0),
            ReadDouble(map, "far", 0));
        // Both distances default to 0, so a fog with only a color passes; near 10 with far 5
        // throws.
        if (fog.Far < fog.Near) throw new SceneLoadException("fog.far must be >= fog.near");
        return fog;
    }

    private static SkyDef ParseSky(JsonNode node)
    {
        // Any scalar is taken as a hex color, giving a Color sky with no gradient ends, no texture
        // and no faces.
        if (node is JsonValue)
        {
            // A bare color is a flat sky.
            var hex = RequireScalar(node, "sky");
            return new SkyDef(SkyKind.Color, ColorDef.FromHex(hex), null, null, null,
                new Dictionary<string, string>(StringComparer.Ordinal));
        }
        var map = RequireMap(node, "sky");
        var faces = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Nodes.Get(map, "faces") is JsonNode faceNode)
        {
            // The face map is reported as opaque, so face names are not checked against a known
            // set; every value must be a scalar texture name.
            JsonAudit.Current?.Opaque(faceNode);
            foreach (var face in RequireMap(faceNode, "sky.faces"))
                faces[face.Key] = RequireScalar(face.Value, "sky face texture");
        }
        string? texture = Nodes.Get(map, "texture") is JsonNode tex ? RequireScalar(tex, "sky.texture") : null;
        ColorDef? color = Nodes.Get(map, "color") is JsonNode color0 ? ParseColor(color0) : null;
        ColorDef? top = Nodes.Get(map, "top") is JsonNode top0 ? ParseColor(top0) : null;
        ColorDef? bottom = Nodes.Get(map, "bottom") is JsonNode bottom0 ? ParseColor(bottom0) : null;
        // An explicit "kind" overrides inference even if it contradicts the other fields, for
        // example kind "texture" with no texture given.
        SkyKind kind = Nodes.Get(map, "kind") is JsonNode kindNode
            ? ParseSkyKind(RequireScalar(kindNode, "sky.kind"))
            : InferSkyKind(top, bottom, texture, faces);
        // Only Color skies get a fill-in color; the fallback order is color, then top, then
        // bottom, then a fixed default.
        if (kind == SkyKind.Color && color == null)
        {
            // A flat sky without a color falls back to top/bottom or a neutral gray.
            color = top ?? bottom ?? ColorDef.FromHex("#202326");
        }
        // For {"kind":"gradient","color":C} both ends become C; with no color each missing end
        // takes its own fixed default.
        if (kind == SkyKind.Gradient)
        {
            // A missing gradient end takes the flat color or a default.
            top ??= color ?? ColorDef.FromHex("#6eb8ff");
            bottom ??= color ?? ColorDef.FromHex("#d9f0ff");
        }
        return new SkyDef(kind, color, top, bottom, texture, faces);
    }

    private static SkyKind InferSkyKind(ColorDef? top, ColorDef? bottom, string? texture, IReadOnlyDictionary<string, string> faces)
    {
        // Faces take precedence over a texture, and either over top/bottom; {"top":X} alone infers
        // Gradient, and an empty map infers Color.
        if (faces.Count > 0) return SkyKind.Cubemap;
        if (!string.IsNullOrEmpty(texture)) return SkyKind.Texture;
        return (top != null || bottom != null) ? SkyKind.Gradient : SkyKind.Color;
    }

    public static EntityDef ParseEntity(JsonNode node)
    {
        // Without a default id the entity must carry "id", and metadata stays empty.
        return ParseEntity(node, null, null);
    }

    /// <summary>
    /// Parses an entity or, given a default id and component keys, a prefab
    /// template: the fields under the component keys are also surfaced as
    /// metadata. Without component keys the metadata stays empty.
    /// </summary>
    public static EntityDef ParseEntity(JsonNode node, string? defaultId, IReadOnlyCollection<string>? componentKeys)
    {
        var map = RequireMap(node, "entity");
        // A null default id makes "id" mandatory; otherwise "id" is optional and falls back to the
        // default.
        var id = defaultId == null ? RequiredString(map, "id", "entity") : ReadString(map, "id", defaultId);
        var transform = Nodes.Get(map, "transform") is JsonNode tn ? ParseTransform(tn) : TransformDef.Identity;
        var geometry = Nodes.Get(map, "geometry") is JsonNode gn ? ParseGeometry(gn) : null;
        var material = Nodes.Get(map, "material") is JsonNode mn ? ParseMaterialSlot(mn) : null;
        var light = Nodes.Get(map, "light") is JsonNode ln ? ParseLight(ln) : null;
        var camera = Nodes.Get(map, "camera") is JsonNode cn ? ParseCamera(cn) : null;
        var collider = Nodes.Get(map, "collider") is JsonNode kn ? ParseCollider(kn) : null;
        // Component keys propagate to children so nested prefab parts surface metadata too, but
        // children get no default id.
        var children = Nodes.Get(map, "children") is JsonNode chn ? ParseEntities(chn, componentKeys) : (IReadOnlyList<EntityDef>)new List<EntityDef>();
        // Only keys listed in componentKeys and present on this map are copied, each as an opaque
        // value.
        var metadata = componentKeys != null ? ReadFields(map, componentKeys) : new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        // Tags may be one scalar or a list of scalars.
        var tags = Nodes.Get(map, "tags") is JsonNode tagsNode ? ParseStringList(tagsNode, "tags") : new List<string>();
        // A missing billboard means BillboardMode.None.
        var billboard = Nodes.Get(map, "billboard") is JsonNode bn ? ParseBillboard(bn) : BillboardMode.None;
        return new EntityDef(id, transform, geometry, material, light, camera, collider, children, metadata, tags, billboard);
    }

    private static IReadOnlyList<EntityDef> ParseEntities(JsonNode node, IReadOnlyCollection<string>? componentKeys = null)
    {
        var array = RequireSequence(node, "entities");
        var entities = new List<EntityDef>();
        foreach (var element in array) entities.Add(ParseEntity(element, null, componentKeys));
        return entities;
    }

    private static TransformDef ParseTransform(JsonNode node)
    {
        var map = RequireMap(node, "transform");
        return new TransformDef(
            ReadVec3(map, "position", Vec3.Zero),
            ReadVec3(map, "rotation", Vec3.Zero),
            ReadVec3(map, "scale", Vec3.One),
            ReadVec3(map, "angularVelocity", Vec3.Zero));
    }

    private static GeometryDef ParseGeometry(JsonNode node)
    {
        var map = RequireMap(node, "geometry");
        // Exactly one key is allowed; the loop body returns or stops on that single entry, so
        // {"box":{},"sphere":{}} and {} both reach the final throw.
        if (map.Count == 1)
        {
            foreach (var pair in map)
            {
                var name = pair.Key;
                if (!GeometryNames.Contains(name)) break;
                // A scalar model value is a path: {"model":"a.glb"} yields Model with "asset" set
                // to that string.
                if (name == "model" && pair.Value is JsonValue pathNode)
                {
                    JsonAudit.Current?.Handled(map);
                    return new GeometryDef(GeometryKind.Model, new Dictionary<string, SceneValue>(StringComparer.Ordinal)
                    {
                        ["asset"] = SceneValue.String(RequireScalar(pathNode, "geometry.model")),
                    });
                }
                // Every other value, including a map under "model", must be a map of dimensions; a
                // JSON null is allowed and yields no dimensions.
                if (pair.Value != null && pair.Value is not JsonObject)
                    throw new SceneLoadException("geometry." + name + " must be a map of dimensions");
                // Dimensions are kept as opaque values: {"box":{"width":2}} yields Box with width
                // Number(2), with no check against GeometrySlots.
                var dimensions = pair.Value is JsonObject dm ? ValueMap(dm) : new Dictionary<string, SceneValue>(StringComparer.Ordinal);
                JsonAudit.Current?.Handled(map);
                return new GeometryDef(ParseGeometryKind(name), dimensions);
            }
        }
        throw new SceneLoadException("geometry must contain one geometry kind");
    }

    private static MaterialSlot ParseMaterialSlot(JsonNode node)
    {
        // A scalar names a shared material to resolve later; a map or list is parsed as an inline
        // material.
        if (node is JsonValue) return MaterialSlot.Ref(RequireScalar(node, "material"));
        return MaterialSlot.Value(ParseMaterial(node));
    }

    private static MaterialDef ParseMaterial(JsonNode node)
    {
        // A bare color gets the same roughness 0.8 and metallic 0 as a map that omits them, with
        // empty parameters.
        if (node is JsonValue)
            return new MaterialDef(ParseColor(node), null, null, 0.8, 0, null, null);
        var map = RequireMap(node, "material");
        ColorDef? color = Nodes.Get(map, "color") is JsonNode color0 ? ParseColor(color0) : null;
        ColorDef? emissive = Nodes.Get(map, "emissive") is JsonNode emissive0 ? ParseColor(emissive0) : null;
        string? texture = Nodes.Get(map, "texture") is JsonNode tex ? RequireScalar(tex, "material.texture") : null;
        double roughness = ReadDouble(map, "roughness", 0.8);
        double metallic = ReadDouble(map, "metallic", 0);
        string? shader = Nodes.Get(map, "shader") is JsonNode shader0 ? RequireScalar(shader0, "material.shader") : null;
        return new MaterialDef(color, emissive, texture, roughness, metallic, shader, ReadMaterialParameters(map));
    }

    /// <summary>
    /// Parameters are opaque values; a missing "params" key gives an empty map, while a non-map
    /// throws.
    /// </summary>
    private static IReadOnlyDictionary<string, SceneValue> ReadMaterialParameters(JsonObject map)
    {
        if (Nodes.Get(map, "params") is not JsonNode node)
            return new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        return ValueMap(RequireMap(node, "material.params"));
    }

    private static LightDef ParseLight(JsonNode node)
    {
        var map = RequireMap(node, "light");
        // Type defaults to point; range defaults to 0 and angle to 45, whatever the type.
        var kind = ParseLightKind(ReadString(map, "type", "point"));
        double intensity = ReadDouble(map, "intensity", 1);
        ColorDef? color = Nodes.Get(map, "color") is JsonNode c ? ParseColor(c) : null;
        double range = ReadDouble(map, "range", 0);
        double angle = ReadDouble(map, "angle", 45);
        return new LightDef(kind, intensity, color, range, angle);
    }

    private static CameraDef ParseCamera(JsonNode node)
    {
        var map = RequireMap(node, "camera");
        // Defaults are fov 60, near 0.01 and far 1000; unlike fog, near and far are not checked
        // against each other.
        return new CameraDef(ReadDouble(map, "fov", 60), ReadDouble(map, "near", 0.01), ReadDouble(map, "far", 1000));
    }

    private static ColliderDef ParseCollider(JsonNode node)
    {
        // A scalar names only the kind; center, size and radius take the same defaults as an empty
        // map, except the kind itself.
        if (node is JsonValue) return new ColliderDef(ParseColliderKind(RequireScalar(node, "collider")), Vec3.Zero, Vec3.One, 0.5);
        var map = RequireMap(node, "collider");
        // A map without "kind" becomes a mesh collider.
        ColliderKind kind = ParseColliderKind(ReadString(map, "kind", "mesh"));
        return new ColliderDef(kind, ReadVec3(map, "center", Vec3.Zero), ReadVec3(map, "size", Vec3.One), ReadDouble(map, "radius", 0.5));
    }

    private static ColorDef ParseColor(JsonNode node)
    {
        // Scalars go through ColorDef.FromHex; lists are numeric channels.
        if (node is JsonValue) return ColorDef.FromHex(RequireScalar(node, "color"));
        var list = RequireSequence(node, "color");
        if (list.Count is not (3 or 4)) throw new SceneLoadException("color list must have 3 or 4 numbers");
        // Alpha defaults to 1, so [1,0.5,0] becomes (1,0.5,0,1); each channel must pass
        // ParseDouble.
        return new ColorDef(ParseDouble(list[0]!, "color[0]"), ParseDouble(list[1]!, "color[1]"), ParseDouble(list[2]!, "color[2]"), list.Count == 4 ? ParseDouble(list[3]!, "color[3]") : 1);
    }

    private static IReadOnlyDictionary<string, SceneValue> ReadSceneMap(JsonObject map, string key)
    {
        // An absent key gives an empty map; a present non-map throws with the key as its name.
        return Nodes.Get(map, key) is JsonNode node ? ValueMap(RequireMap(node, key)) : new Dictionary<string, SceneValue>(StringComparer.Ordinal);
    }

    private static IReadOnlyDictionary<string, SceneValue> ReadFields(JsonObject map, IEnumerable<string> keys)
    {
        var result = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            // Keys missing from the map are skipped rather than stored as null values.
            if (Nodes.Get(map, key) is JsonNode node) result[key] = Value(node);
        }
        return result;
    }

    /// <summary>
    /// A map read as opaque values (metadata, uniforms, extension payloads):
    /// every key is handled, nothing is unknown.
    /// </summary>
    public static IReadOnlyDictionary<string, SceneValue> ValueMap(JsonObject map)
    {
        // The whole subtree is reported as opaque before recursion, so nested keys are never
        // flagged as unknown.
        JsonAudit.Current?.Opaque(map);
        var result = new Dictionary<string, SceneValue>(StringComparer.Ordinal);
        foreach (var pair in map) result[pair.Key] = Value(pair.Value);
        return result;
    }

    public static SceneValue Value(JsonNode node)
    {
        if (node is JsonValue scalar)
        {
            // Booleans are tried before numbers, and any scalar that reads as neither becomes its
            // string form.
            if (scalar.TryGetValue<bool>(out var b)) return SceneValue.Bool(b);
            if (scalar.TryGetValue<double>(out var n)) return SceneValue.Number(n);
            return SceneValue.String(RequireScalar(node, "value"));
        }
        if (node is JsonArray array)
        {
            var items = new List<SceneValue>();
            foreach (var item in array) items.Add(Value(item));
            return SceneValue.List(items);
        }
        if (node is JsonObject map) return SceneValue.Map(ValueMap(map));
        // Only a JSON null reaches here and becomes SceneValue.Null.
        return SceneValue.Null();
    }

    private static IReadOnlyList<string> ParseStringList(JsonNode node, string name)
    {
        // A single scalar is accepted as a one-element list.
        if (node is JsonValue) return new[] { RequireScalar(node, name) };
        var array = RequireSequence(node, name);
        var result = new List<string>();
        foreach (var element in array) result.Add(RequireScalar(element, name));
        return result;
    }

    private static Vec3 ReadVec3(JsonObject map, string key, Vec3 fallback)
    {
        return Nodes.Get(map, key) is JsonNode node ? ParseVec3(node, key) : fallback;
    }

    private static Vec3 ParseVec3(JsonNode node, string name)
    {
        var array = RequireSequence(node, name);
        // Exactly three elements are required; two or four throw with the field name.
        if (array.Count != 3) throw new SceneLoadException(name + " must have 3 numbers");
        return new Vec3(ParseDouble(array[0]!, name), ParseDouble(array[1]!, name), ParseDouble(array[2]!, name));
    }

    private static string RequiredString(JsonObject map, string key, string owner)
    {
        // A missing key throws with owner and key, for example "entity needs 'id'".
        if (Nodes.Get(map, key) is not JsonNode node) throw new SceneLoadException(owner + " needs '" + key + "'");
        return RequireScalar(node, owner + "." + key);
    }

    private static string ReadString(JsonObject map, string key, string fallback)
    {
        return Nodes.Get(map, key) is JsonNode node ? RequireScalar(node, key) : fallback;
    }

    private static double ReadDouble(JsonObject map, string key, double fallback)
    {
        return Nodes.Get(map, key) is JsonNode node ? ParseDouble(node, key) : fallback;
    }

    private static double ParseDouble(JsonNode node, string name)
    {
        // The scalar's text is parsed with the invariant culture, so "1e3" reads as 1000 and "1,5"
        // fails; NaN and infinities are rejected even if they parse.
        if (double.TryParse(RequireScalar(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && !double.IsNaN(value) && !double.IsInfinity(value)) return value;
        throw new SceneLoadException(name + " must be a finite number");
    }

    private static GeometryKind ParseGeometryKind(string value)
    {
        // Matching is case-insensitive, though ParseGeometry's exact-case name check runs first.
        return value.ToLowerInvariant() switch
        {
            "mesh" => GeometryKind.Mesh,
            "model" => GeometryKind.Model,
            "plane" => GeometryKind.Plane,
            "box" => GeometryKind.Box,
            "cylinder" => GeometryKind.Cylinder,
            "sphere" => GeometryKind.Sphere,
            "extrude" => GeometryKind.Extrude,
            "lathe" => GeometryKind.Lathe,
            "sprite" => GeometryKind.Sprite,
            _ => throw new SceneLoadException("unknown geometry kind '" + value + "'"),
        };
    }

    private static LightKind ParseLightKind(string value)
    {
        // "Spot" and "spot" both give LightKind.Spot; any other name throws, naming the value.
        return value.ToLowerInvariant() switch
        {
            "point" => LightKind.Point,
            "directional" => LightKind.Directional,
            "spot" => LightKind.Spot,
            _ => throw new SceneLoadException("unknown light type '" + value + "'"),
        };
    }

    private static ColliderKind ParseColliderKind(string value)
    {
        // Case-insensitive; "none" gives an explicit no-collider kind, distinct from a missing
        // collider, which leaves the entity's collider null.
        return value.ToLowerInvariant() switch
        {
            "none" => ColliderKind.None,
            "box" => ColliderKind.Box,
            "sphere" => ColliderKind.Sphere,
            "mesh" => ColliderKind.Mesh,
            _ => throw new SceneLoadException("unknown collider kind '" + value + "'"),
        };
    }

    private static SkyKind ParseSkyKind(string value)
    {
        // Case-insensitive; only reached when the sky map has an explicit "kind".
        return value.ToLowerInvariant() switch
        {
            "color" => SkyKind.Color,
            "gradient" => SkyKind.Gradient,
            "texture" => SkyKind.Texture,
            "cubemap" => SkyKind.Cubemap,
            _ => throw new SceneLoadException("unknown sky kind '" + value + "'"),
        };
    }

    private static BillboardMode ParseBillboard(JsonNode node)
    {
        // The value must be a scalar; "y" and "Y" both map to BillboardMode.Y.
        var value = RequireScalar(node, "billboard");
        return value.ToLowerInvariant() switch
        {
            "none" => BillboardMode.None,
            "y" => BillboardMode.Y,
            "full" => BillboardMode.Full,
            _ => throw new SceneLoadException("unknown billboard mode '" + value + "'"),
        };
    }

    private static JsonObject RequireMap(JsonNode node, string name)
    {
        // Any non-object, including a list or scalar, throws with the caller-given name, such as
        // "sky must be a map".
        return node as JsonObject ?? throw new SceneLoadException(name + " must be a map");
    }

    private static JsonArray RequireSequence(JsonNode node, string name)
    {
        // Any non-array throws with the caller-given name, such as "color must be a list".
        return node as JsonArray ?? throw new SceneLoadException(name + " must be a list");
    }

    private static string RequireScalar(JsonNode node, string name)
    {
        // A null result from Nodes.Scalar becomes a SceneLoadException naming the field, so
        // callers never see a null string.
        return Nodes.Scalar(node) ?? throw new SceneLoadException(name + " must be a scalar");
    }
}
