using System;
using System.Collections.Generic;
using System.IO;
using Drama;

namespace GameRunner;

/// <summary>
/// One cartridge as the runner opens it: its name, where it came from (a label such as "Local",
/// "Modified" or "generated"), the compiled cartridge document, the .drama sources it was compiled
/// from (none for a cartridge that ships only its document), and the opener of its asset files,
/// which returns null for a file the cartridge does not have.
/// </summary>
public sealed class Bundle
{
    public Bundle(string name, string source, string doc, Func<string, Stream> assets)
        : this(name, source, doc, Array.Empty<DramaSource>(), assets)
    {
    }

    public Bundle(string name, string source, string doc, IReadOnlyList<DramaSource> sources,
        Func<string, Stream> assets)
    {
        Name = name;
        Source = source;
        Doc = doc;
        Sources = sources;
        Assets = assets;
    }

    public string Name { get; }
    public string Source { get; }
    public string Doc { get; }
    public IReadOnlyList<DramaSource> Sources { get; }
    public Func<string, Stream> Assets { get; }
}
