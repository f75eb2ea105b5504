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
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : AudioResource
    {
        float[] data = Array.Empty<float>();
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency <= 0 ? 0 : (float)samples / frequency;
        public bool ambisonic => false;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public bool isReadyToPlay => loadState == AudioDataLoadState.Loaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback) => Create(name, lengthSamples, channels, frequency, stream);
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels; int n = Math.Min(data.Length, Math.Max(0, this.data.Length - start));
            Array.Copy(data, 0, this.data, start, n); return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels; int n = Math.Min(data.Length, Math.Max(0, this.data.Length - start));
            Array.Copy(this.data, start, data, 0, n); return true;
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
        public AudioResource resource { get => clip; set => clip = value as AudioClip; }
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
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public bool isPlaying => (isPlayingFlag && !paused) || OneShots.Any(o => o.src == this && o.until > Time.time);
        public bool isVirtual => false;
        public float time { get => t; set => t = clip ? Mathf.Clamp(value, 0, clip.length) : 0; }
        public int timeSamples { get => clip ? (int)(t * clip.frequency) : 0; set => time = clip ? (float)value / clip.frequency : 0; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : type == AudioSourceCurveType.CustomRolloff ? new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)) : AnimationCurve.Constant(0, 1, type == AudioSourceCurveType.ReverbZoneMix ? 1 : 0);
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        bool CanPlay => enabled && gameObject && gameObject.activeInHierarchy;
        public void Play() { if (!clip || !CanPlay) return; t = 0; isPlayingFlag = true; paused = false; if (!playing.Contains(this)) playing.Add(this); }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void Stop() { isPlayingFlag = false; paused = false; t = 0; playing.Remove(this); }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && CanPlay) OneShots.Add((this, Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch)))); }
        internal static readonly List<(AudioSource src, float until)> OneShots = new List<(AudioSource, float)>();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (!clip) return;
            var g = new GameObject("One shot audio"); g.transform.position = position;
            var s = g.AddComponent<AudioSource>(); s.clip = clip; s.volume = volume; s.spatialBlend = 1; s.Play();
            Destroy(g, clip.length);
        }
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

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioResource : Object { }
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
        public bool ClearFloat(string name) => parameters.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Object.FindObjectsOfType<AudioMixerGroup>().Where(g => g.audioMixer == this && g.name.Contains(subPath ?? "")).ToArray();
    }
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
