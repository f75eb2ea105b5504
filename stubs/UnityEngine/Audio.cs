// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips hold samples, sources hold settings and "play" by advancing time; no sound.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency <= 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels; int n = Math.Min(data.Length, Math.Max(0, this.data.Length - start));
            Array.Copy(data, 0, this.data, start, n); return true;
        }
        internal static AudioClip Blank(string name, float seconds) => Create(name, Math.Max(1, (int)(seconds * 44100)), 1, 44100, false);
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> playing = new List<AudioSource>();
        Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        bool isPlayingFlag, paused, awoke;
        float t;
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => (isPlayingFlag && !paused) || OneShots.Any(o => o.src == this && o.until > Time.time);
        public float time { get => t; set => t = clip ? Mathf.Clamp(value, 0, clip.length) : 0; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : type == AudioSourceCurveType.CustomRolloff ? new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)) : AnimationCurve.Constant(0, 1, type == AudioSourceCurveType.ReverbZoneMix ? 1 : 0);
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        bool CanPlay => enabled && gameObject && gameObject.activeInHierarchy;
        /// <summary>
        /// A disabled source or an inactive object makes Play return silently here, while Unity
        /// logs a warning that a disabled audio source cannot play.
        /// </summary>
        public void Play() { if (!clip || !CanPlay) return; t = 0; isPlayingFlag = true; paused = false; if (!playing.Contains(this)) playing.Add(this); }
        public void Stop() { isPlayingFlag = false; paused = false; t = 0; playing.Remove(this); }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored here: only the end time of the one-shot is recorded, from the
        /// clip length divided by the pitch. Unity scales the one-shot's volume by this argument.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && CanPlay) OneShots.Add((this, Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch)))); }
        internal static readonly List<(AudioSource src, float until)> OneShots = new List<(AudioSource, float)>();
        internal void Activated() { if (!awoke) { awoke = true; if (playOnAwake && clip) Play(); } }
        internal void Deactivated() { if (isPlayingFlag) Stop(); }
        internal static void StepAll(float dt)
        {
            OneShots.RemoveAll(o => !o.src || o.until <= Time.time);
            foreach (var s in playing.ToArray())
            {
                if (!s || !s.clip || !s.CanPlay) { if (s) s.isPlayingFlag = false; playing.Remove(s); continue; }
                if (s.paused) continue;
                s.t += dt * s.pitch;
                float len = s.clip.length;
                if (s.t >= len) { if (s.loop && len > 0) s.t %= len; else s.Stop(); }
            }
        }
    }

}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
