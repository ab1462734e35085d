/*
 * Holds timing settings for idle pulses and computes which pulse is due at a given time, with
 * deterministic jitter so each seed yields a fixed schedule.
 */
using System;

namespace GameRunner;

/// <summary>Idle-time behavior pulses.</summary>
public sealed class PulseConfig
{
    public const int DefaultBursts = 3;
    public const double DefaultPlayerRange = 4.0;
    public const double DefaultIntentGrace = 8.0;
    public const double DefaultTurnPause = 1.5;

    public PulseConfig(double every, int bursts, double playerRange = DefaultPlayerRange, double intentGrace = DefaultIntentGrace, double turnPause = DefaultTurnPause)
    {
        // A non-positive interval becomes 8; Bursts is floored at -1 and the remaining values at
        // 0.
        Every = every > 0 ? every : 8.0;
        Bursts = Math.Max(-1, bursts);
        PlayerRange = Math.Max(0.0, playerRange);
        IntentGrace = Math.Max(0.0, intentGrace);
        TurnPause = Math.Max(0.0, turnPause);
    }

    public double Every { get; }
    public int Bursts { get; }
    public double PlayerRange { get; }
    public double IntentGrace { get; }
    public double TurnPause { get; }

    public int DueIndex(double time, long seed, int last)
    {
        var index = Math.Max(0, last);
        // Starts from the last index, treating negatives as 0, and advances while the next pulse
        // time has passed. Pulse k falls at k*Every plus less than a quarter of Every, e.g. Every
        // 8 puts pulse 1 in [8, 10).
        while (Due(index + 1, seed) <= time) { index++; }
        return index;
    }

    private double Due(int k, long seed) => k * Every + (Jitter(seed, k) * Every * 0.25);

    private static double Jitter(long seed, int k)
    {
        var x = (seed * unchecked((long)0x9E3779B97F4A7C15UL)) ^ ((long)(uint)k * unchecked((long)0xBF58476D1CE4E5B9UL));
        var z = (x ^ (x >>> 31)) * unchecked((long)0x94D049BB133111EBUL);
        // Keeps the low 24 bits of the mixed value and divides by 2^24, giving a fraction in [0,
        // 1).
        return ((ulong)((z ^ (z >>> 29)) & 0xFFFFFFL)) / 16_777_216.0;
    }
}
