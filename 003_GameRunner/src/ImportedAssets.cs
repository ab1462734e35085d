using System;
using System.Collections.Generic;
using System.IO;
using SceneMaker.Geometry;

namespace GameRunner;

/// <summary>#imp by-reference models: parse each shared file once; image members are extracted per use as `file@member`.</summary>
public sealed class ImportedAssets {
    /// <summary>
    /// Opens raw asset streams by name. It returns null when the asset does not exist.
    /// </summary>
    readonly Func<string, Stream?> _assets;
    readonly Dictionary<string, GltfModel?> _models = new(StringComparer.Ordinal);
    ImportedAssets(Func<string, Stream?> assets, bool available) => (_assets, Available) = (assets, available);

    public bool Available { get; }

    public GltfModel? Model(string name) {
        // Results, including misses (null), are cached per file name, so each model is opened and
        // parsed at most once.
        if (_models.TryGetValue(name, out GltfModel? existing)) return existing;
        using Stream? source = _assets(name);
        if (source == null) return _models[name] = null;
        using MemoryStream buffer = new();
        // The model is read from an in-memory byte array, so the source is fully copied first and
        // the stream is disposed right after.
        source.CopyTo(buffer);
        return _models[name] = Gltf.Read(buffer.ToArray());
    }

    // A member reference after `@` selects that image from the parsed model.
    public Stream? Open(string name) {
        int at = name.IndexOf('@');
        if (at < 0) return _assets(name);
        GltfModel? model = Model(name[..at]);
        // Each call returns a new stream over the cached image bytes. A missing model or member
        // yields null rather than an exception.
        return model == null || !model.Images.TryGetValue(name[(at + 1)..], out byte[]? bytes) ? null : new MemoryStream(bytes);
    }

    /// <summary>
    /// A null provider still gives a working instance that resolves nothing, with Available set to
    /// false.
    /// </summary>
    public static ImportedAssets For(Func<string, Stream?>? assets) => new(assets ?? (_ => null), assets != null);
}
