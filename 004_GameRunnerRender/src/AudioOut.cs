using System.Buffers.Binary;
using System.Text;
using NLayer;
using Silk.NET.OpenAL;
using World;

namespace GameRunner.Render;

/// <summary>
/// Realises the scene's ambience mix through OpenAL — each `Play` cue a looping source faded in
/// to its declared volume, `Stop` fading the matching sources out — and queues voicelines on
/// a voice source of their own. A machine without a device, or a Linux host missing
/// libopenal.so.1, runs silent rather than crashing — audio never takes the shell down.
/// </summary>
internal sealed partial class AudioOut : IDisposable {
  private readonly AL? _al;
  private readonly ALContext? _alc;
  private readonly unsafe Device* _device;
  private readonly unsafe Context* _context;
  private uint _voiceSource;
  private uint _keepAlive;
  private uint _keepBuffer;
  private bool _paused;
  /// <summary>
  /// 2880 samples is 5760 bytes of zero data placed ahead of a line.
  /// </summary>
  private const int PrerollSamples = 2880;     // 120 ms of mono 16-bit samples at 24 kHz
  private readonly Dictionary<string, (uint Buffer, double Duration)> _clips = new(StringComparer.Ordinal);
  private readonly List<Playing> _playing = [];
  /// <summary>
  /// Recycled voice buffers. A buffer sits either here or in _voiceQueued, and only Dispose deletes
  /// them.
  /// </summary>
  private readonly Queue<uint> _voiceFree = new();
  /// <summary>
  /// Mirrors the voice source's own buffer queue in the same order, so the front entry is always
  /// the next buffer OpenAL reports as processed.
  /// </summary>
  private readonly Queue<(uint Buffer, int Stamp)> _voiceQueued = new();

  /// <summary>Opens a cue's asset by name; null when there is no such asset.</summary>
  public Func<string, Stream?> Assets { get; set; } = _ => null;

  public unsafe AudioOut() {
    try {                                         // no device / no libopenal is plain silence —
      _alc = ALContext.GetApi(true);             // never a crashed shell.
      _al = AL.GetApi(true);
      _device = _alc.OpenDevice("");
      // With _al null, every public member returns at once, Dispose included.
      if (_device == null) { _al = null; return; }
      _context = _alc.CreateContext(_device, null);
      _alc.MakeContextCurrent(_context);
      _voiceSource = _al.GenSource();
      StartKeepAlive();
    }
    catch (Exception) {
      // Any failure leaves _al null. A non-null _al therefore means the constructor ran to the
      // end, which Dispose relies on for _alc.
      _al = null;
    }
  }

  /// <summary>
  /// Real-time backends idle the device clock without a live source, and the first voiced line
  /// then truncates. A near-silent looping source keeps the device running from launch.
  /// </summary>
  private unsafe void StartKeepAlive() {
    _keepBuffer = _al.GenBuffer();
    var silence = new short[24000];              // one second of alternating ±1 — inside any OS
    for (var i = 0; i < silence.Length; i++) silence[i] = i % 2 == 0 ? (short)1 : (short)-1;  // noise gate
    fixed (short* p = silence)
      _al.BufferData(_keepBuffer, BufferFormat.Mono16, p, silence.Length * 2, 24000);
    _keepAlive = _al.GenSource();
    _al.SetSourceProperty(_keepAlive, SourceInteger.Buffer, (int)_keepBuffer);
    _al.SetSourceProperty(_keepAlive, SourceBoolean.Looping, true);
    _al.SourcePlay(_keepAlive);
  }

  /// <summary>The voice track's source — a voiceline queues here, in line order, tagged with its
  /// stamp so VoicePlaying can follow it. One source, the track paced by play.</summary>
  public unsafe void PlayPcm(int stamp, byte[] pcm) {
    if (_al is null || pcm.Length == 0) return;
    DrainVoice();                                // free the buffers of queue entries consumed since
    // After the drain, an empty mirror means the source has nothing left to play.
    if (_voiceQueued.Count == 0)
      pcm = Preroll(pcm);                        // a start from an empty queue gets silence ahead
                                                 // so its first samples aren't lost to the device
    uint buffer = _voiceFree.Count > 0 ? _voiceFree.Dequeue() : _al.GenBuffer();
    fixed (byte* p = pcm)
      _al.BufferData(buffer, BufferFormat.Mono16, p, pcm.Length, 24000);
    _al.SourceQueueBuffers(_voiceSource, 1, &buffer);
    _voiceQueued.Enqueue((buffer, stamp));
    _al.GetSourceProperty(_voiceSource, GetSourceInteger.SourceState, out var state);
    // While paused the line waits queued; SetPaused(false) starts it because queued exceeds
    // processed.
    if (!_paused && state != (int)SourceState.Playing)
      _al.SourcePlay(_voiceSource);
  }

  /// <summary>120 ms of silence ahead of a voiceline (PrerollSamples mono 16-bit samples at
  /// 24 kHz).</summary>
  private static byte[] Preroll(byte[] pcm) {
    var padded = new byte[PrerollSamples * 2 + pcm.Length];     // zero-filled: silence ahead of the line
    Buffer.BlockCopy(pcm, 0, padded, PrerollSamples * 2, pcm.Length);
    return padded;
  }

  /// <summary>Whether the voiced source is still playing the given queued line.</summary>
  public bool VoicePlaying(int stamp) => _voiceQueued.Any(q => q.Stamp == stamp);

  /// <summary>Moves consumed queue entries — buffers the source has finished — to the free
  /// pool, in queue order. Buffers still queued unplayed stay put.</summary>
  private unsafe void DrainVoice() {
    // processed counts only finished buffers. Unqueueing more than that fails in OpenAL.
    _al.GetSourceProperty(_voiceSource, GetSourceInteger.BuffersProcessed, out var processed);
    while (processed-- > 0) {
      var front = 0u;
      _al.SourceUnqueueBuffers(_voiceSource, 1, &front);
      if (_voiceQueued.Count > 0) _voiceQueued.Dequeue();   // a processed buffer is the queue's front
      _voiceFree.Enqueue(front);
    }
  }

  /// <summary>Applies one scene audio cue: Play opens a source on the decoded clip (looping as
  /// the cue says) and fades it to its declared volume over FadeIn; Stop fades the matching
  /// sources out over FadeOut.</summary>
  public void Apply(StageAudioCue cue) {
    if (_al is null) return;
    if (cue.Op == StageAudioOp.Stop) { Stop(cue); return; }
    // Other ops, or a Play with an empty asset name, are ignored.
    if (cue.Op != StageAudioOp.Play || cue.Asset.Length == 0) return;
    var clip = LoadClip(cue);
    if (clip is null) return;                    // unreadable cue asset → silence, never a crash
    var source = _al.GenSource();
    _al.SetSourceProperty(source, SourceInteger.Buffer, (int)clip.Value.Buffer);
    _al.SetSourceProperty(source, SourceBoolean.Looping, cue.Loop);
    var playing = new Playing(cue.Id, cue.Channel, source);
    // Fade sets Volume before the gain is applied, so the source starts at 0, or at the target
    // when FadeIn ≤ 0.
    Fade(playing, 0, Volume(cue.Volume), cue.FadeIn, stop: false);
    _al.SetSourceProperty(source, SourceFloat.Gain, playing.Volume);
    if (!_paused) _al.SourcePlay(source);        // a paused scene's clip starts with its clock
    _playing.Add(playing);
  }

  /// <summary>Advances the running fades by a game-clock delta — sources to their volume, sources
  /// that finished fading out (or played out) deleted. While paused the fades hold.</summary>
  public void Update(float dt) {       // the game clock's delta — no wall-clock reads
    if (_al is null) return;
    DrainVoice();                                // the voice can play out while paused —
    if (_paused) return;                         // recycle its buffers here too
    // Walks backwards so RemoveAt doesn't shift entries still to be visited.
    for (var i = _playing.Count - 1; i >= 0; i--) {
      var p = _playing[i];
      Step(p, dt);
      _al.GetSourceProperty(p.Source, GetSourceInteger.SourceState, out var state);
      // Done is set only by a finished fade-out; a non-looping clip that played to its end shows
      // up as Stopped.
      if (p.Done || state == (int)SourceState.Stopped) {
        _al.DeleteSource(p.Source);
        _playing.RemoveAt(i);
      }
    }
  }

  /// <summary>Freezes and thaws the scene's audio with its clock: a paused state pauses every
  /// playing source (voice and ambience) and holds the fade schedule; resuming restarts the
  /// paused sources, and a stopped one only while it still has unplayed buffers queued.</summary>
  public void SetPaused(bool paused) {
    // Repeating the current state is a no-op.
    if (_al is null || _paused == paused) return;
    _paused = paused;
    SetPaused(_voiceSource, paused);
    foreach (var p in _playing) SetPaused(p.Source, paused);
  }

  private void SetPaused(uint source, bool paused) {
    _al.GetSourceProperty(source, GetSourceInteger.SourceState, out var state);
    // Only Playing sources pause. Initial and Stopped ones are left as they are.
    if (paused) { if (state == (int)SourceState.Playing) _al.SourcePause(source); return; }
    if (state == (int)SourceState.Paused) _al.SourcePlay(source);
    else {                                           // a stopped source with buffers still queued
      _al.GetSourceProperty(source, GetSourceInteger.BuffersQueued, out var queued);
      _al.GetSourceProperty(source, GetSourceInteger.BuffersProcessed, out var processed);
      if (queued > processed) _al.SourcePlay(source);       // is one that underran mid-pause
    }
  }

  /// <summary>Stops and discards every running source (scene teardown / hard cut).</summary>
  public void Clear() {
    if (_al is null) return;
    foreach (var p in _playing) _al.DeleteSource(p.Source);
    _playing.Clear();
    // Stopping first marks every queued buffer processed, so the following drain reclaims all of
    // them.
    _al.SourceStop(_voiceSource);                // the voice stops hard, dropping queued lines;
    DrainVoice();                                // their buffers return to the free pool
    _voiceQueued.Clear();
  }

  private void Stop(StageAudioCue cue) {
    foreach (var p in _playing)
      if (StageAudio.Matches(p.Id, p.Channel, cue))
        Fade(p, p.Volume, 0, cue.FadeOut, stop: true);
  }

  private static void Fade(Playing p, float from, float to, double seconds, bool stop) {
    p.From = from; p.To = to; p.Time = 0;
    // A negative fade length counts as zero.
    p.Duration = (float)Math.Max(0, seconds);
    p.Stop = stop;
    // A zero-length fade-out is Done at once, so the next Update deletes the source.
    p.Volume = p.Duration <= 0 ? to : from;       // zero-length fade = cut to target
    if (p.Duration <= 0 && stop) p.Done = true;
  }

  private void Step(Playing p, float dt) {
    if (p.Done) return;
    if (p.Duration > 0) {
      // Negative deltas are ignored, and Time holds at Duration so t never exceeds 1. Example:
      // From 0, To 0.8, Duration 2, Time 0.5 gives t 0.25 and volume 0.2.
      p.Time = Math.Min(p.Duration, p.Time + Math.Max(0, dt));
      var t = p.Time / p.Duration;
      p.Volume = p.From + (p.To - p.From) * t;
      if (p.Time >= p.Duration && p.Stop) p.Done = true;
    }
    _al.SetSourceProperty(p.Source, SourceFloat.Gain, p.Volume);
  }

  /// <summary>
  /// Clamps to [0, 1]: 1.5 becomes 1 and -0.2 becomes 0.
  /// </summary>
  private static float Volume(double v) => (float)Math.Min(1.0, Math.Max(0.0, v));

  /// <summary>Decodes the cue's asset and uploads it as an OpenAL buffer, cached by asset name
  /// with its duration. MIDI scores render at 44.1 kHz, RIFF files go through the WAV reader
  /// and anything else decodes as MP3.</summary>
  private unsafe (uint Buffer, double Duration)? LoadClip(StageAudioCue cue) {
    // The cache is keyed by asset name alone. A failed load is not cached, so the next cue tries
    // again.
    var key = cue.Asset;
    if (_clips.TryGetValue(key, out var cached)) return cached;
    try {
      using var stream = Assets(cue.Asset);
      if (stream is null) return null;
      using var bytes = new MemoryStream();
      stream.CopyTo(bytes);
      var data = bytes.ToArray();
      byte[] pcm;
      int rate, channels;
      if (SimpleMidi.IsMidi(cue.Asset)) {                 // standard MIDI scores render through the
        var rendered = SimpleMidi.Render(data, 44100);    // shell's synthesizer
        if (rendered.Data.Length == 0) return null;       // unrenderable score = silence
        pcm = rendered.Data; rate = rendered.SampleRate;
        channels = rendered.Channels;
      }
      else if (data.Length > 12 && data.AsSpan(0, 4).SequenceEqual("RIFF"u8)) {
        var wav = Wav(data);
        if (wav is null) return null;
        (pcm, rate, channels) = wav.Value;
      }
      else {                                               // anything else is taken as MP3
        var mp3 = Mp3(data);
        if (mp3 is null) return null;
        (pcm, rate, channels) = mp3.Value;
      }
      var buffer = _al.GenBuffer();
      fixed (byte* p = pcm)
        _al.BufferData(buffer, channels == 1 ? BufferFormat.Mono16 : BufferFormat.Stereo16, p, pcm.Length, rate);
      // Bytes per second are rate × channels × 2. Example: 352800 bytes of 44.1 kHz stereo is
      // 176400 per second, giving 2.0 s.
      var clip = (buffer, duration: pcm.Length / (double)(rate * channels * 2));
      _clips[key] = clip;
      return clip;
    }
    // The documented failure modes of opening an asset and decoding its PCM — the loop runs in
    // silence instead. Anything else is a bug to find.
    catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException or FormatException or InvalidOperationException) { return null; }
  }

  public unsafe void Dispose() {
    if (_al is null) return;
    Clear();
    _al.SourceStop(_keepAlive);
    _al.DeleteSource(_keepAlive);
    _al.DeleteBuffer(_keepBuffer);
    _al.DeleteSource(_voiceSource);
    while (_voiceFree.Count > 0) _al.DeleteBuffer(_voiceFree.Dequeue());
    foreach (var clip in _clips.Values) _al.DeleteBuffer(clip.Buffer);
    _alc!.DestroyContext(_context);
    _alc.CloseDevice(_device);
  }

  private sealed class Playing(string id, string channel, uint source) {
    public readonly string Id = id;
    public readonly string Channel = channel;
    public readonly uint Source = source;
    public float Volume, From, To, Time, Duration;
    public bool Stop, Done;
  }

  // Walks the RIFF chunks for the format and the first `data` chunk: 16-bit PCM passes as is,
  // 32-bit IEEE float narrows to 16-bit, any other shape refuses the load.
  private static (byte[] Data, int SampleRate, int Channels)? Wav(byte[] b) {
    var code = 0; var channels = 0; var rate = 0; var bits = 0;
    // Skips the 12-byte RIFF header.
    var offset = 12;
    while (offset + 8 <= b.Length) {
      var tag = Encoding.ASCII.GetString(b, offset, 4);
      var size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(offset + 4));
      var body = offset + 8;
      // In fmt, format code sits at 0, channels at 2, rate at 4 and bits per sample at 14.
      if (tag == "fmt " && size >= 16) {
        code = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(body));
        channels = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(body + 2));
        rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
        bits = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(body + 14));
      }
      else if (tag == "data" && channels > 0) {
        // A data chunk declaring more than the file holds is cut to the bytes present.
        var data = b.AsSpan(body, Math.Min(size, b.Length - body)).ToArray();
        // Code 1 is integer PCM and code 3 is IEEE float.
        if (code == 1 && bits == 16) return (data, rate, channels);
        if (code == 3 && bits == 32) {
          var samples = data.Length / 4;
          var pcm = new byte[samples * 2];
          for (var i = 0; i < samples; i++) {
            // 1.0 maps to 32767, and out-of-range floats such as 1.5 are clamped.
            var sample = (short)Math.Clamp((int)(BitConverter.ToSingle(data, i * 4) * 32767f), -32768, 32767);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), sample);
          }
          return (pcm, rate, channels);
        }
        return null;
      }
      // Example: a chunk of size 5 moves the walk to body + 6.
      offset = body + size + (size & 1);         // chunks are word-aligned with a pad byte
    }
    // With no data chunk, the load is refused.
    return null;
  }

  // Decodes MPEG audio through NLayer to 16-bit PCM at the stream's own rate and channel count,
  // its float samples narrowed as Wav narrows them. Data with no decodable frame refuses the load.
  internal static (byte[] Data, int SampleRate, int Channels)? Mp3(byte[] b) {
    try {
      using var mp3 = new MpegFile(new MemoryStream(b, writable: false));
      using var pcm = new MemoryStream();
      var samples = new float[4096];
      var bytes = new byte[samples.Length * 2];
      int read;
      while ((read = mp3.ReadSamples(samples, 0, samples.Length)) > 0) {
        for (var i = 0; i < read; i++)
          BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)Math.Clamp((int)(samples[i] * 32767f), -32768, 32767));
        pcm.Write(bytes, 0, read * 2);
      }
      if (pcm.Length == 0) return null;
      return (pcm.ToArray(), mp3.SampleRate, mp3.Channels);
    }
    // NLayer reports data it cannot parse as InvalidDataException, and a corrupt frame can fail
    // inside its decoder with IndexOutOfRangeException; LoadClip's filter takes neither.
    catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException) { return null; }
  }
}
