namespace GameRunner;

/// A speaker's line with its explicit timing: where it begins, in the dialogue's
/// own seconds.
public sealed class VoiceClip
    {
        /// <summary>Sample rate of a raw PCM clip.</summary>
        public const int PcmSampleRate=24000;
        const double PcmBytesPerSecond=PcmSampleRate*sizeof(ushort);
        public VoiceClip(int stamp,string speakerId,byte[] audio,string format,double offsetSeconds)
        {Stamp=stamp;SpeakerId=speakerId;Audio=audio;Format=format;OffsetSeconds=offsetSeconds;}
        public int Stamp{get;}public string SpeakerId{get;}public byte[] Audio{get;}
        /// "wav" or "pcm". PCM carries no header, so its length is the whole clip.
        public string Format{get;}
        public double OffsetSeconds{get;}
        /// <summary>
        /// Only PCM durations come from the length: 16-bit mono at 24000 Hz is 48000 bytes per
        /// second, so 96000 bytes are 2 seconds. WAV reports 0.
        /// </summary>
        public double Duration=>Format=="pcm"?Audio.Length/PcmBytesPerSecond:0;
    }
