using SceneMaker;

namespace World;

/// <summary>Builds, matches and reads stage audio cues.</summary>
public static class StageAudio
{
    /// <summary>A cue that does nothing.</summary>
    public static StageAudioCue None { get; } = new(StageAudioOp.None, "", "", "", 0, false, 0, 0, 0);

    public static StageAudioCue Play(string asset, string id, string channel, double volume, bool loop, double fadeIn, double block) =>
        new(StageAudioOp.Play, asset, id, channel, volume, loop, fadeIn, 0, block);

    /// <summary>Stops the sound <paramref name="id"/>, or with no id every sound on the channel;
    /// the channel "all" is every channel.</summary>
    public static StageAudioCue Stop(string id, string channel, double fadeOut) =>
        new(StageAudioOp.Stop, "", id, channel, 0, false, 0, fadeOut, 0);

    /// <summary>Whether a stop cue reaches a sound playing as <paramref name="id"/> on
    /// <paramref name="channel"/>.</summary>
    public static bool Matches(string id, string channel, StageAudioCue cue) =>
        cue.Id.Length > 0 ? id == cue.Id : cue.Channel == "all" || channel == cue.Channel;

    /// <summary>Reads an Audio event's value; false for text that is no audio cue.</summary>
    public static bool TryParse(string value, out StageAudioCue cue)
    {
        cue = None;
        SceneValue data;
        try { data = DataValues.Decode(value); }
        catch (FormatException) { return false; }
        if (data.Kind != SceneValueKind.Map) return false;
        var map = data.AsMap;
        if (!Enum.TryParse<StageAudioOp>(Text(map, "op"), true, out var op) || op == StageAudioOp.None) return false;
        cue = new StageAudioCue(op, Text(map, "asset"), Text(map, "id"), Text(map, "channel"), Number(map, "volume"),
            map.TryGetValue("loop", out var loop) && loop.BoolOr(false), Number(map, "fadeIn"), Number(map, "fadeOut"), Number(map, "block"));
        return true;
    }

    private static string Text(IReadOnlyDictionary<string, SceneValue> map, string key) =>
        map.TryGetValue(key, out var v) ? v.StringOr("") : "";

    private static double Number(IReadOnlyDictionary<string, SceneValue> map, string key) =>
        map.TryGetValue(key, out var v) ? v.NumberOr(0) : 0;
}
