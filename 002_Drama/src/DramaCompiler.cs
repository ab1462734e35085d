/*
 * Compiles a set of Drama source files into either a cartridge manifest or a prefixed module. Both
 * entry points go through Run, which lexes each source, validates and strips an optional @layer
 * header, then feeds the files to one CartridgeCompiler ordered by layer and then by name. Line
 * numbers are shifted so all files share one running numbering, and Compiled records where each
 * file starts so compiler problems and path or site positions map back to file-relative lines.
 * Each built result is then walked by Finite, which adds a problem for every non-finite number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Drama;

public static class DramaCompiler
{
    public static DramaCartridge CompileCartridge(IEnumerable<DramaSource> input, string fallbackId)
    {
        List<DramaSource> files = input.ToList();
        Compiled c = Run(files, false, "");
        JsonObject manifest = c.Built.Cues;
        // A non-empty string "id" in the manifest wins over fallbackId, and either is passed
        // through DramaIds.Slug.
        string id = DramaIds.Slug(Text(manifest["id"]) is { Length: > 0 } text ? text : fallbackId, "x");
        manifest["id"] = id;
        manifest["schema"] = 4;
        if (string.IsNullOrEmpty(Text(manifest["title"]))) manifest["title"] = c.Built.Title.Length > 0 ? c.Built.Title : DramaIds.Display(id);
        if (c.Built.Start.Length > 0 && Text(manifest["start"]) == null) manifest["start"] = c.Built.Start;
        List<DramaProblem> problems = c.Problems.ToList();
        Finite(manifest, "", message => problems.Add(new(files.FirstOrDefault()?.Name ?? fallbackId, 0, message)));
        JsonObject spans = new() { ["version"] = 1, ["schema"] = 4, ["cartridge"] = id, ["paths"] = c.Located(c.Script.Paths), ["sites"] = c.Located(c.Script.Sites) };
        return new(id, Text(manifest["title"]) ?? id, Text(manifest["start"]) ?? "", manifest, spans, problems);
    }

    public static DramaArtifact CompileModule(IEnumerable<DramaSource> input)
    {
        List<DramaSource> sources = input.ToList();
        string id = DramaIds.Module(sources);
        Compiled c = Run(sources, true, id + "__");
        // Only the cues subtree is kept. It is deep-cloned because a JsonNode that already has a
        // parent cannot be attached to a second one.
        JsonObject module = new() { ["schema"] = 4, ["id"] = id, ["cues"] = c.Built.Cues["cues"]?.DeepClone() ?? new JsonObject() };
        // The compiler was given the same id + "__" prefix, so the start name is prefixed to match
        // the cue names.
        if (c.Built.Start.Length > 0) module["start"] = id + "__" + c.Built.Start;
        List<DramaProblem> problems = c.Problems.ToList();
        Finite(module, "", message => problems.Add(new(sources.FirstOrDefault()?.Name ?? id, 0, message)));
        return new(id, module, problems);
    }

    private static Compiled Run(IReadOnlyList<DramaSource> input, bool module, string prefix)
    {
        CartridgeCompiler compiler = new(prefix);
        Compiled c = new() { Script = compiler.State };
        List<(DramaSource Source, LexResult Lex, int Layer)> prepared = [];
        foreach (DramaSource source in input)
        {
            LexResult lex = DramaLexer.Lex(source.Text);
            foreach ((int Line, string Message) in lex.Problems) c.Problems.Add(new(source.Name, Line, Message));
            int layer = 0;
            DramaLine? header = lex.Lines.FirstOrDefault();
            if (header?.Subject == "@layer")
            {
                // NumberStyles.None accepts digits only, with no sign or whitespace, and any extra
                // argument also makes the header invalid. A bad header is reported and the layer
                // falls back to 0.
                if (!int.TryParse(header.Verb, NumberStyles.None, CultureInfo.InvariantCulture, out layer) || header.Args.Count != 0)
                {
                    c.Problems.Add(new(source.Name, header.Number, "layer header is: @layer <non-negative integer>"));
                    layer = 0;
                }
                // The header is removed so the compiler never reads it as a declaration.
                lex.Lines.RemoveAt(0);
            }
            // ToList takes a snapshot so that lines can be removed while looping.
            foreach (DramaLine misplaced in lex.Lines.Where(x => x.Subject == "@layer").ToList())
            {
                c.Problems.Add(new(source.Name, misplaced.Number, "@layer must be the first declaration in its file"));
                lex.Lines.Remove(misplaced);
            }
            prepared.Add((source, lex, layer));
        }
        int line0 = 0;
        // The ordinal name tie-break gives a fixed reading order among files in the same layer.
        foreach ((DramaSource source, LexResult lex, int layer) in prepared.OrderBy(x => x.Layer).ThenBy(x => x.Source.Name, StringComparer.Ordinal))
        {
            c.Spans.Add((source.Name, SafeSource(source.Source), line0));
            foreach (DramaLine line in lex.Lines) line.Number += line0;
            compiler.Read(lex.Lines, layer);
            // The offset grows by the raw line count, so "a\nb\nc" adds 3 and the next file's
            // lines start after 3.
            line0 += source.Text.Split('\n').Length;
        }
        if (module) compiler.RejectConstruction();
        c.Built = compiler.Build();
        foreach ((int line, string message) in compiler.State.Problems.OrderBy(x => x.Line)) c.Problems.Add(c.Locate(line, message));
        return c;
    }

    private sealed class Compiled
    {
        public CartridgeScript Script = null!;
        public (JsonObject Cues, string Start, string Title) Built;
        public readonly List<DramaProblem> Problems = [];
        public readonly List<(string File, string Source, int Line)> Spans = [];

        public DramaProblem Locate(int line, string message)
        {
            (string File, string Source, int Line) span = Spans.Count > 0 ? Spans[0] : ("", "", 0);
            foreach ((string File, string Source, int Line) candidate in Spans) if (candidate.Line < line) span = candidate;
            return new(span.File, line - span.Line, message);
        }

        /// <summary>
        /// Turns each global line into a file-relative line. The file is reported by the sanitized
        /// source path stored in the span.
        /// </summary>
        public JsonObject Located(Ordered<int> entries)
        {
            JsonObject result = [];
            foreach ((string key, int line) in entries)
            {
                DramaProblem location = Locate(line, "");
                (string File, string Source, int Line) span = Spans.FirstOrDefault(x => x.File == location.File);
                result[key] = new JsonObject { ["file"] = span.Source ?? location.File, ["line"] = location.Line };
            }
            return result;
        }
    }

    /// <summary>
    /// Returns text only for string values, and null for any other node or for a missing one.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// Normalizes backslashes and resolves "." and "..", dropping any ".." that would climb above
    /// the start. Absolute paths keep only their last segment, so "C:\a\..\b.drama" becomes
    /// "b.drama".
    /// </summary>
    private static string SafeSource(string source)
    {
        string slash = source.Replace('\\', '/');
        bool absolute = slash.StartsWith("/", StringComparison.Ordinal) || slash.Length > 2 && slash[1] == ':' && slash[2] == '/';
        List<string> parts = [];
        foreach (string part in slash.Split('/'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else parts.Add(part);
        }
        return absolute ? parts.Count > 0 ? parts[^1] : "source.drama" : parts.Count > 0 ? string.Join("/", parts) : "source.drama";
    }

    /// <summary>
    /// Recurses through arrays and objects while building a path such as cues.intro[2], and reports
    /// "." for the root.
    /// </summary>
    private static void Finite(JsonNode? node, string path, Action<string> report)
    {
        if (node is JsonValue value && value.TryGetValue<double>(out double number) && !double.IsFinite(number))
            report("non-finite number at '" + (path.Length == 0 ? "." : path) + "'");
        else if (node is JsonArray array) for (int i = 0; i < array.Count; i++) Finite(array[i], path + "[" + i + "]", report);
        else if (node is JsonObject obj) foreach (KeyValuePair<string, JsonNode?> child in obj) Finite(child.Value, path.Length == 0 ? child.Key : path + "." + child.Key, report);
    }
}
