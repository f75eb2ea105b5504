// Stand-in for the game's music, sound effects and radio (Assembly-CSharp): clip registries and audio sources, no sound.
using System.Collections.Generic;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Plays clips locally with no networking. AudioManager indexes its clips by name in Start, and
/// PlayClipAt spawns a temporary AudioSource object that is destroyed just after the clip ends. Its
/// range grows with the square of the AudioDistance step: Close gives 10, Attachment 40, Medium 90.
/// MusicManager moves a looping source toward a target volume each Update at 1/fadeTime per second.
/// Radio sets each channel's volume from its distance to the tuned frequency, with channels one
/// unit or more away being silent.
/// </summary>
public enum AudioDistance { Close, Attachment, Medium, Far, VeryFar }

public class AudioManager : MonoBehaviour
{
    private static AudioManager _instance;
    private static readonly Dictionary<string, AudioClip> _realClips = new Dictionary<string, AudioClip>();
    private AudioClip[] _clips = new AudioClip[0];
    private float _volume = 0.5f;
    private AudioMixerGroup _fxGroup;

    private void Awake() => _instance = this;
    public void Start() { foreach (var clip in _clips) if (clip) _realClips[clip.name] = clip; }
    public static AudioClip GetClip(string name) => name != null && _realClips.TryGetValue(name, out var clip) ? clip : null;
    public static AudioSource PlayClipAt(string clip, Vector3 position, bool local, AudioDistance distance, float volume, float pitchRange)
    {
        var audio = GetClip(clip);
        if (!audio || !_instance) return null;
        var go = new GameObject("Audio " + clip);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = audio;
        source.outputAudioMixerGroup = _instance._fxGroup;
        source.volume = volume * _instance._volume;
        source.pitch = 1f + Random.Range(-pitchRange, pitchRange);
        source.spatialBlend = local ? 0f : 1f;
        source.maxDistance = 10f * (1 + (int)distance) * (1 + (int)distance);
        source.Play();
        Destroy(go, audio.length + 0.1f);
        return source;
    }
    public static void PlayPlayerClip(string clip, Player player, bool local, AudioDistance distance, float volume, float pitchRange) { if (player) PlayClipAt(clip, player.transform.position, local, distance, volume, pitchRange); }
    public static void PlayRandomClipAt(string clip, int min, int max, Vector3 position, bool local, AudioDistance distance, float volume, float pitchRange) => PlayClipAt(clip + Random.Range(min, max), position, local, distance, volume, pitchRange);
}

public class MusicManager : MonoBehaviour
{
    private static MusicManager _instance;
    private static AudioClip _targetMusicClip;
    private static AudioClip _introClip;
    private static AudioClip _outroClip;
    private static bool _isPlaying;
    private static bool _replayingSong;
    private static float _fadeTime = 1f;
    private AudioSource _musicSourceLooping;
    private AudioSource _musicSourceOneShot;
    private AudioClip[] _songs = new AudioClip[0];
    private float _musicVolume = 0.5f;
    private float _loopingVolume;
    private float _fadeTarget;

    private void Awake()
    {
        _instance = this;
        _musicSourceLooping ??= gameObject.AddComponent<AudioSource>();
        _musicSourceOneShot ??= gameObject.AddComponent<AudioSource>();
        _musicSourceLooping.loop = true;
        _musicSourceLooping.playOnAwake = _musicSourceOneShot.playOnAwake = false;
    }
    private static AudioClip Find(string name) => string.IsNullOrEmpty(name) || !_instance ? null : System.Array.Find(_instance._songs, c => c && c.name == name);

    public static void PlayMusic(string clip, string introClip, float fadeTime, bool replay)
    {
        var target = Find(clip);
        if (!_instance || !target || (_isPlaying && _targetMusicClip == target)) return;
        _targetMusicClip = target;
        _introClip = Find(introClip);
        _fadeTime = Mathf.Max(0.01f, fadeTime);
        _replayingSong = replay;
        _instance.PlayMusic();
    }
    public static void StopMusic(string clip, string outroClip)
    {
        if (!_instance || !_isPlaying || (_targetMusicClip && clip != null && _targetMusicClip.name != clip)) return;
        _outroClip = Find(outroClip);
        _targetMusicClip = null;
        _isPlaying = _replayingSong = false;
        _instance._fadeTarget = 0f;
        if (_outroClip) { _instance._musicSourceOneShot.clip = _outroClip; _instance._musicSourceOneShot.Play(); }
    }
    public void PlayMusic()
    {
        if (!_targetMusicClip) return;
        if (_introClip) { _musicSourceOneShot.clip = _introClip; _musicSourceOneShot.Play(); }
        _musicSourceLooping.clip = _targetMusicClip;
        _musicSourceLooping.Play();
        _isPlaying = true;
        FadeInMusic();
    }
    public void FadeInMusic() { UpdateLoopingVolume(0f); _fadeTarget = 1f; }
    public void UpdateLoopingVolume(float to)
    {
        _loopingVolume = to;
        if (_musicSourceLooping) _musicSourceLooping.volume = to * _musicVolume;
    }
    private void Update()
    {
        if (!Mathf.Approximately(_loopingVolume, _fadeTarget)) UpdateLoopingVolume(Mathf.MoveTowards(_loopingVolume, _fadeTarget, Time.deltaTime / _fadeTime));
        else if (_fadeTarget == 0f && !_isPlaying && _musicSourceLooping.isPlaying) _musicSourceLooping.Stop();
        if (_isPlaying && _replayingSong && _targetMusicClip && !_musicSourceLooping.isPlaying) _musicSourceLooping.Play();
    }
}

[System.Serializable]
public class RadioChannel
{
    public float Frequency;
    public AudioSource _channelSource;
    public void SetVol(float volume) { if (_channelSource) _channelSource.volume = volume; }
}

public class Radio : Item
{
    public readonly SyncVar<float> _frequency = new SyncVar<float>(100f);
    private float _localFrequency = 100f;
    private RadioChannel[] _channels = new RadioChannel[0];
    private AudioSource _noiseSource;
    private float _radioVol = 0.5f;
    public float Frequency => Holder && Holder.IsOwner ? _localFrequency : _frequency.Value;
    public override void OnStartClient() { base.OnStartClient(); ApplyVolume(); }
    public void ApplyVolume()
    {
        float nearest = float.MaxValue;
        foreach (var channel in _channels)
        {
            if (channel == null) continue;
            float delta = Mathf.Abs(channel.Frequency - Frequency);
            nearest = Mathf.Min(nearest, delta);
            channel.SetVol(Mathf.Clamp01(1f - delta) * _radioVol);
        }
        if (_noiseSource) _noiseSource.volume = Mathf.Clamp01(nearest) * _radioVol * 0.1f;
    }
}
