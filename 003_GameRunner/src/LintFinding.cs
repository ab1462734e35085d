namespace GameRunner;

/// <summary>One inspection result: the file, an optional line number, the path inside
/// the scene, and the message.</summary>
public sealed class LintFinding {
    public LintFinding(string file, string path, string message, int line = 0) {
        File = file; Path = path; Message = message; Line = line;
    }

    public string File { get; }
    public string Path { get; }
    public string Message { get; }
    public int Line { get; }

    /// <summary>
    /// A positive line uses the "file:line: message" form and omits Path; otherwise empty file or
    /// path parts are dropped with their separators.
    /// </summary>
    public override string ToString() =>
        Line > 0
            ? File + ":" + Line + ": " + Message
            : (File.Length == 0 ? "" : File + " ") + Message +
              (Path.Length == 0 ? "" : " at " + Path);
}
