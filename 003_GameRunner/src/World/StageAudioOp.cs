namespace World;

/// <summary>What a stage audio cue does: nothing, start a clip, or stop clips.</summary>
public enum StageAudioOp
{
    None,
    Play,
    Stop,
}
