using SceneMaker;

namespace World;

/// <summary>
/// One stage audio cue. A Play starts <see cref="Asset"/> as the sound <see cref="Id"/> on a
/// channel ("sfx", "music"...) at a volume, looping or not, fading in over <see cref="FadeIn"/>
/// seconds, and holds the cue for <see cref="Block"/> seconds; a Stop fades out over
/// <see cref="FadeOut"/> the sounds <see cref="StageAudio.Matches"/> picks. An Audio event carries
/// it as <see cref="Encode"/> writes it.
/// </summary>
public sealed record StageAudioCue(StageAudioOp Op, string Asset, string Id, string Channel, double Volume, bool Loop,
    double FadeIn, double FadeOut, double Block)
{
    /// <summary>The value of an Audio event: the cue as one data map.</summary>
    public string Encode() => DataValues.Encode(SceneValue.Map(new Dictionary<string, SceneValue>(StringComparer.Ordinal)
    {
        ["op"] = SceneValue.String(Op.ToString().ToLowerInvariant()),
        ["asset"] = SceneValue.String(Asset),
        ["id"] = SceneValue.String(Id),
        ["channel"] = SceneValue.String(Channel),
        ["volume"] = SceneValue.Number(Volume),
        ["loop"] = SceneValue.Bool(Loop),
        ["fadeIn"] = SceneValue.Number(FadeIn),
        ["fadeOut"] = SceneValue.Number(FadeOut),
        ["block"] = SceneValue.Number(Block),
    }));
}
