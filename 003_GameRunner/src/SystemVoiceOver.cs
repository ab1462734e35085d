using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using World;

namespace GameRunner;

/// <summary>Adapts the platform speech service to the narrator's timing contract.</summary>
public sealed class SystemVoiceOver : IVoiceOver
{
    public const string DefaultVoice = "$default";
    private readonly ISystemSpeech _speech;
    private readonly string _language;
    private VoiceCaster? _caster;
    private readonly HashSet<int> _tracked = new();
    private IReadOnlyList<Entity> _speakers = Array.Empty<Entity>();
    private string _signature = "";
    private bool _enabled = true;

    /// <summary>Creates an adapter around a platform speech service.</summary>
    public SystemVoiceOver(ISystemSpeech speech, string language)
        => (_speech, _language) = (speech, language);

    /// <summary>Hears and speaks requests while enabled.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
                return;
            _enabled = value;
            // Turning speech off stops and forgets every tracked utterance; turning it back on
            // restarts nothing.
            if (!value)
                Reset();
        }
    }

    /// <summary>Stores the current speakers and recasts them when the available voices changed.</summary>
    public void Recast(IEnumerable<Entity> speakers)
    {
        _speakers = speakers.ToArray();
        Refresh();
    }

    /// <summary>Does nothing so system speech and the authored delay can start together.</summary>
    public Task Prepare(string speakerId, string text) => Task.CompletedTask;

    /// <summary>Starts platform speech for a non-blank request while enabled.</summary>
    public Task Speak(int stamp, string speakerId, string text)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(text))
            return Task.CompletedTask;
        Refresh();
        // Only stamps that actually reached the platform are tracked, so Reveal and Playback
        // report no progress for blank or disabled requests.
        _tracked.Add(stamp);
        _speech.Speak(stamp, _caster?.Voice(speakerId) ?? DefaultVoice, text);
        return Task.CompletedTask;
    }

    /// <summary>Returns the complete utterance as this request's only chunk.</summary>
    public IReadOnlyList<string> ChunksFor(string text) => new[] { text.Trim() };

    /// <summary>Returns reported progress, or null for an untracked stamp.</summary>
    public double? Reveal(int stamp)
        => _tracked.Contains(stamp) ? _speech.Progress(stamp) : null;

    /// <summary>Reports the adapter's speech state for a stamp.</summary>
    public SpeechPlayback Playback(int stamp)
    {
        if (!Enabled)
            return default;
        bool tracked = _tracked.Contains(stamp);
        return new(true, tracked, tracked ? _speech.Progress(stamp) : null, 0, tracked && _speech.Playing(stamp));
    }

    /// <summary>Stops and forgets platform speech for a stamp.</summary>
    public void Abandon(int stamp)
    {
        // Untracked stamps are ignored, so the platform is never asked to abandon speech it was
        // not given.
        if (!_tracked.Remove(stamp))
            return;
        _speech.Abandon(stamp);
    }

    /// <summary>Stops all tracked platform speech.</summary>
    public void Reset()
    {
        _tracked.Clear();
        _speech.Reset();
    }

    /// <summary>Pauses or resumes the active platform utterance.</summary>
    public void SetPaused(bool paused) => _speech.SetPaused(paused);

    /// <summary>Recomputes the caster when the voice signature changes.</summary>
    private void Refresh()
    {
        // Voices with a blank id are dropped, and duplicate ids keep only their first entry, so
        // the caster never sees two voices under one id.
        List<PlatformVoice> voices = _speech.Voices()
            .Where(v => !string.IsNullOrWhiteSpace(v.Id))
            .GroupBy(v => v.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        // With no usable platform voice, a single placeholder under DefaultVoice stands in, so
        // casting and Speak still have an id to pass.
        if (voices.Count == 0)
            voices.Add(new(DefaultVoice, "Default", _language, true, true));
        // Ordering by id makes the signature ignore the order the platform lists voices in; any
        // change to a voice's name, language, local or default flag still changes it.
        string signature = string.Join("\0", voices.OrderBy(v => v.Id, StringComparer.Ordinal)
            .Select(v => $"{v.Id}\0{v.Name}\0{v.Language}\0{v.Local}\0{v.Default}"));
        // Casting is redone only when the voice set differs from the last one seen, so calling
        // Refresh before every Speak stays cheap.
        if (signature == _signature)
            return;
        _signature = signature;
        IReadOnlyList<string> male = PlatformVoicePolicy.Select(voices, _language, female: false);
        IReadOnlyList<string> female = PlatformVoicePolicy.Select(voices, _language, female: true);
        // Speakers stored by Recast are recast onto the new voices; before the first Refresh the
        // caster is null and Speak falls back to DefaultVoice.
        _caster = new(female, male, voices.Select(v => v.Id));
        _caster.Cast(_speakers);
    }
}
