namespace GameRunner;

/// <summary>What an authored UI control is: a button running its verb, a one-line text field or a
/// multi-line text area.</summary>
public enum UiControlKind { Button, Text, TextArea }

/// <summary>How the cast is voiced: not at all, by the characters' own voices, or as the game's
/// gateway decides.</summary>
public enum VoiceoverMode { Off, Characters, Gateway }

/// <summary>An instrument of the synth; a General MIDI program maps to one.</summary>
public enum Timbre { Organ, Square, Saw, Triangle, Pulse, Bell, Drum }

/// <summary>The waveform a timbre plays.</summary>
public enum Wave { Organ, Square, Saw, Triangle, Pulse, Bell, Noise }

/// <summary>The three LLM calls of an NPC's turn: what it says, what it decides to do, what it
/// senses.</summary>
public enum NpcPhase { Dialog, Decision, Sense }
