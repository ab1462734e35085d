namespace GameRunner;

/// <summary>
/// A per-clip lift for 16-bit little-endian PCM: once the level first rises above <see cref="GateDb"/>, gain pulls the
/// signal toward <see cref="TargetDb"/> (up to <see cref="MaxGainDb"/>) for <see cref="LeadMs"/>, then settles back to
/// unity.
/// </summary>
public static class OnsetCompression
{
    /// <summary>The level the onset is lifted toward.</summary>
    public const double TargetDb = -20;

    /// <summary>Below this there is no onset and no gain is computed.</summary>
    public const double GateDb = -45;

    /// <summary>The most the lift may add.</summary>
    public const double MaxGainDb = 15;

    /// <summary>How long the lift holds after the first onset.</summary>
    public const double LeadMs = 300;

    /// <summary>The level detector's time constant.</summary>
    public const double EnvMs = 8;

    /// <summary>The time constant the gain moves with, so it never steps.</summary>
    public const double SmoothMs = 15;

    public static byte[] Apply(byte[] pcm, int sampleRate) => new Lift(sampleRate).Run(pcm);

    private static double Lin(double db) => Math.Pow(10, db / 20);

    /// <summary>The equivalent ffmpeg compressor filter.</summary>
    public static readonly string Filter = "acompressor=threshold=-26dB:ratio=4:attack=2:release=60:makeup=3";

    /// <summary>
    /// One pass over the samples. Detector, gain and lead state carry over between calls to <see cref="Run"/>.
    /// </summary>
    public sealed class Lift(int sampleRate)
    {
        private static readonly double Target = Lin(TargetDb);
        private static readonly double Gate = Lin(GateDb);
        /// <summary>
        /// Lin(15) is the same value as Lin(MaxGainDb).
        /// </summary>
        private static readonly double MaxGain = Lin(15);

        /// <summary>
        /// At 48000 Hz this lead is 14400 samples, and the envelope coefficient is exp(-1/384),
        /// about 0.9974.
        /// </summary>
        private readonly int _lead = (int)(LeadMs / 1000.0 * sampleRate);
        private readonly double _envCoef = Math.Exp(-1.0 / (EnvMs / 1000.0 * sampleRate));
        private readonly double _smoothCoef = Math.Exp(-1.0 / (SmoothMs / 1000.0 * sampleRate));

        private double _env;
        private double _gain = 1;
        /// <summary>
        /// -1 means not yet armed, 0 means the lead has run out, and a positive value is the number
        /// of samples left.
        /// </summary>
        private int _leadLeft = -1;

        public byte[] Run(byte[] pcm)
        {
            var output = new byte[pcm.Length];
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                // Low byte first: little-endian signed 16-bit, scaled into [-1, 1).
                var s = (short)(pcm[i] | (pcm[i + 1] << 8)) / 32768.0;
                _env = _envCoef * _env + (1 - _envCoef) * Math.Abs(s);
                if (_leadLeft < 0 && _env > Gate) _leadLeft = _lead;   // arms at the FIRST onset, never re-arms
                var want = _leadLeft > 0 ? Math.Clamp(Target / Math.Max(_env, 1e-9), 1, MaxGain) : 1;
                // Even after the lead ends, the gain glides back to 1 over SmoothMs rather than
                // dropping at once.
                _gain = _smoothCoef * _gain + (1 - _smoothCoef) * want;
                if (_leadLeft > 0) _leadLeft--;
                // The clamp keeps a boosted peak from wrapping around when it is narrowed to
                // short.
                var v = Math.Clamp((int)Math.Round(s * _gain * 32768.0), short.MinValue, short.MaxValue);
                output[i] = (byte)v;
                output[i + 1] = (byte)(v >> 8);
            }
            if ((pcm.Length & 1) == 1) output[^1] = pcm[^1];   // a torn trailing byte is unity, not a sample
            return output;
        }
    }
}
