using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zenrolix
{
    // SoundBank — the game's sound, an autoload. Named clips
    // are (re)played on Effects voices; the void drone plays on its own player in
    // Ambience, started once. Missing a clip is a no-op, never a crash.
    // The volume hooks are its own buses: Effects / Ambience.
    public partial class SoundBank : Node
    {
        private const string Folder = "res://Audio/placeholder/";
        private readonly Dictionary<string, AudioStream> _clips = new();
        private readonly Dictionary<string, double> _lastPlayed = new();
        private readonly List<AudioStreamPlayer> _voices = new();
        private AudioStreamPlayer _hum;

        public override void _Ready()
        {
            foreach (var name in new[] { "tether", "pickup", "lance", "shade", "hurt", "zenrolix", "tear", "dive", "build", "warning", "void_loop" })
            {
                var path = Folder + name + ".wav";
                // Only clips that exist are loaded, so Play with a missing name returns early.
                if (ResourceLoader.Exists(path))
                {
                    _clips[name] = GD.Load<AudioStream>(path);
                }
            }
            UserOptions.ApplyAudio();
            for (int i = 0; i < 12; i++)
            {
                var voice = new AudioStreamPlayer { Bus = "Effects" };
                AddChild(voice);                      // one-shot sfx -> Effects
                _voices.Add(voice);
            }
            _hum = new AudioStreamPlayer { Bus = "Ambience" };
            AddChild(_hum);                           // drone -> Ambience
            if (_clips.TryGetValue("void_loop", out var clip))
            {
                _hum.Stream = clip;
                // The drone sits at 60 % linear, about -4.4 dB, below the one-shot effects.
                _hum.VolumeDb = Mathf.LinearToDb(0.6f);
                if (!Runtime.IsHeadless())
                {
                    _hum.Play();
                }
            }
        }

        // Slider value -> decibels: what the bus hooks feed.
        private static float Linear(float level) => Mathf.LinearToDb(Mathf.Max(0.0001f, level));

        // Play a named clip off an idle voice. `gap` rate-limits re-triggers
        // (walker bumps, metre crossings); pitch/wander keep repeats from sounding
        // canned. Silent in headless — no audio device in the proof run.
        public void Play(string name, float level = 1f, float gap = 0.06f, float pitch = 1f, float wander = 0.04f)
        {
            if (Runtime.IsHeadless() || !_clips.TryGetValue(name, out var clip))
            {
                return;
            }
            double now = Time.GetTicksMsec() / 1000.0;
            // The first call for a name always passes. After that, a retrigger within `gap`
            // seconds is dropped, so 0.06 allows at most one play per 60 ms for each name.
            if (_lastPlayed.TryGetValue(name, out double last) && now - last < gap)
            {
                return;
            }
            // The timestamp is recorded only for plays that go ahead, so dropped calls never push
            // the window forward.
            _lastPlayed[name] = now;
            // Prefer an idle voice. When all 12 are busy, the one furthest into its clip is cut
            // off and reused.
            var voice = _voices.FirstOrDefault(v => !v.Playing)
                        ?? _voices.OrderByDescending(v => v.GetPlaybackPosition()).First();
            voice.Stream = clip;
            voice.VolumeDb = Linear(level);
            // With wander 0.04 the pitch lands between 0.96 and 1.04 times `pitch`.
            voice.PitchScale = pitch * (1f + (float)GD.RandRange(-wander, wander));
            voice.Play();
        }
    }
}
