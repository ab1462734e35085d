/*
 * Copies the asset behind a Play audio cue into a file, rendering MIDI assets to WAV bytes first,
 * and names the extension that file should use. Write returns false for other cue ops, empty asset
 * names, missing streams and the four caught exception kinds.
 */
using World;

namespace GameRunner;

public static class StageClips
{
    public static bool Write(Func<string, Stream?> assets, StageAudioCue cue, string path)
    {
        if (cue.Op != StageAudioOp.Play || cue.Asset.Length == 0) return false;
        // Only argument, IO, unsupported and format errors become false; any other exception
        // propagates.
        try
        {
            using var stream = assets(cue.Asset);
            if (stream is null) return false;
            if (SimpleMidi.IsMidi(cue.Asset))
            {
                // The MIDI stream is buffered fully because Render takes a byte array.
                using var midi = new MemoryStream();
                stream.CopyTo(midi);
                File.WriteAllBytes(path, SimpleMidi.Render(midi.ToArray()).Wav());
            }
            else
            {
                using var file = File.Create(path);
                stream.CopyTo(file);
            }
            return true;
        }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException or FormatException) { return false; }
    }

    public static string Ext(StageAudioCue cue)
    {
        var source = Path.GetExtension(cue.Asset);
        // MIDI assets are written as WAV by Write, so the extension follows that.
        if (SimpleMidi.IsMidi(cue.Asset)) source = ".wav";
        // An extension is kept only if it is 1 to 8 characters long, dot included; otherwise the
        // generic ".audio" is used.
        return source is { Length: > 0 and <= 8 } ? source : ".audio";
    }
}
