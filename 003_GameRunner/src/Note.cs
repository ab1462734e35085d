/*
 * Immutable value-type record of one note's key, velocity, start, end and timbre, compared by
 * value.
 */
namespace GameRunner;

public readonly record struct Note(
    int Key,
    double Velocity,
    double Start,
    double End,
    Timbre Timbre);
