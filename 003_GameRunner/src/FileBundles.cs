using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drama;

namespace GameRunner;

/// <summary>
/// Cartridges kept on disk as folders: a folder is one cartridge, its .drama files are its sources
/// and its other files its assets. A search root holds one such folder per cartridge, beside the
/// shared <see cref="DefaultAssets.Root"/> folder, where an asset a cartridge does not have itself
/// is looked for.
/// </summary>
public static class FileBundles
{
    /// <summary>Where a bundle read from disk came from, shown when its cartridge names no author.</summary>
    public const string Label = "Local";

    /// <summary>
    /// The cartridge a scene argument names: a folder of .drama sources, or a .drama file, which
    /// stands for the folder it is in. Sources that do not compile are refused with their first
    /// problem, since there is nothing to play.
    /// </summary>
    public static Bundle Open(string path, IReadOnlyList<string> roots)
    {
        string dir;
        if (Directory.Exists(path)) dir = path;
        else if (File.Exists(path) && path.EndsWith(".drama", StringComparison.OrdinalIgnoreCase))
            dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        else throw new FileNotFoundException($"no cartridge folder or .drama file at '{path}'", path);
        var (bundle, compiled) = Folder(dir, roots);
        if (bundle is null || compiled is null) throw new FileNotFoundException($"no .drama sources in '{dir}'", dir);
        if (!compiled.Succeeded) throw new FormatException(compiled.Problems[0].ToString());
        return bundle;
    }

    /// <summary>
    /// Every cartridge folder directly under each root, roots in the order given and folders in
    /// ordinal name order. A folder without .drama sources, and the shared asset folder, are not
    /// cartridges. Sources that do not compile still give a bundle, for the selector to show why.
    /// </summary>
    public static IEnumerable<Bundle> Discover(IReadOnlyList<string> roots)
    {
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var dir in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
            {
                if (Path.GetFileName(dir) == DefaultAssets.Root) continue;
                if (Folder(dir, roots).Bundle is { } bundle) yield return bundle;
            }
    }

    /// <summary>
    /// Opens assets from the shared folders alone: the first root whose
    /// <see cref="DefaultAssets.Root"/> folder has the file. For a cartridge that has no folder of
    /// its own, such as generated play.
    /// </summary>
    public static Func<string, Stream> DefaultOnly(IReadOnlyList<string> roots)
        => name => roots.Select(root => OpenIn(Path.Combine(root, DefaultAssets.Root), name))
            .FirstOrDefault(stream => stream is not null)!;

    /// <summary>
    /// The .drama files directly in <paramref name="dir"/>, in ordinal name order, each named by its
    /// file name with its full path as its source.
    /// </summary>
    public static IReadOnlyList<DramaSource> ReadDirectory(string dir)
        => Directory.GetFiles(dir, "*.drama").Order(StringComparer.Ordinal)
            .Select(path => new DramaSource(Path.GetFileName(path), File.ReadAllText(path), Path.GetFullPath(path)))
            .ToList();

    private static (Bundle? Bundle, DramaCartridge? Compiled) Folder(string dir, IReadOnlyList<string> roots)
    {
        var sources = ReadDirectory(dir);
        if (sources.Count == 0) return (null, null);
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)));
        var compiled = DramaCompiler.CompileCartridge(sources, name);
        var shared = DefaultOnly(roots);
        return (new Bundle(name, Label, compiled.Canonical(), sources, asset => OpenIn(dir, asset) ?? shared(asset)), compiled);
    }

    /// <summary>
    /// The named file inside <paramref name="dir"/>, or null when it is not there. A name that
    /// climbs out of the folder opens nothing.
    /// </summary>
    private static Stream? OpenIn(string dir, string name)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(root, DefaultAssets.Clean(name)));
        return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file) ? File.OpenRead(file) : null;
    }
}
