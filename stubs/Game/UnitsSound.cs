// Stand-in for the game's sound types: sound bank, sound player, unit sounds, vocal handler and audio path data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;

namespace TFBGames
{
    /// <summary>A reference to a sound-bank effect: "Category/Effect" with volume and pitch.</summary>
    [Serializable]
    public class AudioPathData
    {
        public string Category, Effect;
        public float EffectVolume = 1f, EffectPitch = 1f;

        public AudioPathData() { }
        public AudioPathData(string category, string effect, float volume, float pitch)
        {
            Category = category; Effect = effect; EffectVolume = volume; EffectPitch = pitch;
        }

        public string Path => string.IsNullOrEmpty(Category) && string.IsNullOrEmpty(Effect) ? "" : Category + "/" + Effect;

        /// <summary>Parses "Category/Effect" into data; false when the path has no two parts.</summary>
        public static bool ValidateAndAssignPathData(string path, ref AudioPathData data, UnityEngine.Object context)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string[] parts = path.Split('/');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            data ??= new AudioPathData();
            data.Category = parts[0];
            data.Effect = parts[1];
            return true;
        }
    }
}

public class SoundEffectVariations
{
    public enum MaterialType { Default, None, Wood, Metal, Flesh, Stone }
    public AudioClip[] clips = Array.Empty<AudioClip>();
    public MaterialType materialType;
}

public class SoundCategory
{
    public string categoryName = "";
    public float volumeMultiplier = 1f, pitchMultiplier = 1f;
    public AudioMixerGroup mixerGroup;
    public SoundEffectInstance[] soundEffects = Array.Empty<SoundEffectInstance>();
}

/// <summary>One effect of the bank: its clips, volume and pitch ranges, limits and mixer group.</summary>
public class SoundEffectInstance
{
    public string soundRef = "";
    public SoundEffectVariations[] clipTypes = Array.Empty<SoundEffectVariations>();
    public SoundCategory category;
    public Vector2 volume = Vector2.one, pitch = Vector2.one;
    public float cooldown, spatialBlend = 1f;
    public int maxInstances = 8, priority = 128;
    public AudioMixerGroup overrideMixerGroup, categoryMixerGroup;
    internal float lastPlayed = -1000f;
}

/// <summary>All the game's sound effects, by category.</summary>
public class SoundBank : ScriptableObject
{
    public SoundCategory[] Categories = Array.Empty<SoundCategory>();

    public SoundEffectInstance GetSoundEffectNonAlloc(string category, string effect, float volume = 1f, float pitch = 1f)
    {
        SoundCategory found = Categories?.FirstOrDefault(c => c != null && c.categoryName == category);
        SoundEffectInstance sound = found?.soundEffects?.FirstOrDefault(s => s != null && s.soundRef == effect);
        if (sound != null) { sound.category ??= found; sound.categoryMixerGroup ??= found.mixerGroup; }
        return sound;
    }
}

/// <summary>A pooled audio source.</summary>
public class AudioPlayer
{
    public AudioSource source;
    public bool isUsed;
    public Transform transformToFollow;
}

/// <summary>Plays bank effects through a pool of audio sources.</summary>
public class SoundPlayer : MonoBehaviour
{
    public SoundBank soundBank;
    private readonly List<AudioPlayer> players = new List<AudioPlayer>();
    private readonly Dictionary<AudioClip, float> clipAges = new Dictionary<AudioClip, float>();

    private AudioPlayer GetAvailableSource()
    {
        foreach (AudioPlayer player in players)
            if (!player.isUsed || !player.source || !player.source.isPlaying) { player.isUsed = false; return player; }
        var go = new GameObject("AudioPlayer " + players.Count);
        go.transform.SetParent(transform, false);
        var created = new AudioPlayer { source = go.AddComponent<AudioSource>() };
        players.Add(created);
        return created;
    }

    private void UpdateClipAge(AudioClip clip) { if (clip) clipAges[clip] = Time.unscaledTime; }

    public void PlaySoundEffectNonAlloc(AudioPathData path, float volume, Vector3 position, SoundEffectVariations.MaterialType material = SoundEffectVariations.MaterialType.Default, Transform follow = null, float pitch = 1f)
    {
        if (path == null || !soundBank) return;
        SoundEffectInstance effect = soundBank.GetSoundEffectNonAlloc(path.Category, path.Effect, path.EffectVolume, path.EffectPitch);
        if (effect == null) return;
        Play(effect, GetAvailableSource(), volume * path.EffectVolume, position, material, follow, pitch * path.EffectPitch);
    }

    /// <summary>Plays one clip of the effect on the given pooled source.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Play(SoundEffectInstance effect, AudioPlayer player, float volume, Vector3 position, SoundEffectVariations.MaterialType material, Transform follow, float pitch)
    {
        if (effect == null || player == null || !player.source) return;
        if (Time.unscaledTime - effect.lastPlayed < effect.cooldown) return;
        SoundEffectVariations variation = effect.clipTypes?.FirstOrDefault(v => v != null && v.materialType == material) ?? effect.clipTypes?.FirstOrDefault();
        AudioClip clip = variation?.clips?.Length > 0 ? variation.clips[UnityEngine.Random.Range(0, variation.clips.Length)] : null;
        if (!clip) return;
        effect.lastPlayed = Time.unscaledTime;
        float categoryVolume = effect.category?.volumeMultiplier ?? 1f, categoryPitch = effect.category?.pitchMultiplier ?? 1f;
        AudioSource source = player.source;
        source.transform.position = position;
        source.clip = clip;
        source.priority = effect.priority;
        source.spatialBlend = effect.spatialBlend;
        source.volume = UnityEngine.Random.Range(effect.volume.x, effect.volume.y) * categoryVolume * volume;
        source.pitch = UnityEngine.Random.Range(effect.pitch.x, effect.pitch.y) * categoryPitch * pitch;
        source.outputAudioMixerGroup = effect.overrideMixerGroup ? effect.overrideMixerGroup : effect.categoryMixerGroup;
        player.transformToFollow = follow;
        player.isUsed = true;
        UpdateClipAge(clip);
        source.Play();
    }
}

/// <summary>Plays a sound-bank effect, on awake or when called.</summary>
public class PlaySoundEffect : MonoBehaviour
{
    public string SoundRef = "";
    public bool PlayOnAwake = true;
    public float volume = 1f, pitch = 1f;
    [SerializeField] private AudioPathData soundPathData;

    private void Start() { if (PlayOnAwake) Go(); }

    public void Go()
    {
        if (!AudioPathData.ValidateAndAssignPathData(SoundRef, ref soundPathData, this)) return;
        SoundPlayer player = FindObjectOfType<SoundPlayer>();
        if (player) player.PlaySoundEffectNonAlloc(soundPathData, volume, transform.position, SoundEffectVariations.MaterialType.Default, null, pitch);
    }
}

/// <summary>A unit's voice, death and foot sounds.</summary>
public class UnitSounds : MonoBehaviour
{
    public AudioPathData VocalPathData, DeathPathData, FootPathData;
    public float Pitch = 1f;

    private void Play(AudioPathData path, float strength, Vector3 position)
    {
        SoundPlayer player = FindObjectOfType<SoundPlayer>();
        if (player && path != null) player.PlaySoundEffectNonAlloc(path, strength, position, SoundEffectVariations.MaterialType.Default, null, Pitch);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVocalSound(int vocalType, float strength, Vector3 position) => Play(VocalPathData, strength, position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayFootSound(float strength, Vector3 position) => Play(FootPathData, strength, position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDeathSound(Vector3 position) => Play(DeathPathData, 1f, position);
}

/// <summary>Makes a unit cry out now and then while it lives.</summary>
public class VocalHandler : MonoBehaviour
{
    public float minTime = 3f, maxTime = 8f;
    private UnitSounds sounds;
    private DataHandler data;
    private float counter, next = 5f;

    private void Start()
    {
        sounds = GetComponentInParent<UnitSounds>() ?? GetComponentInChildren<UnitSounds>(true);
        data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>(true);
    }

    private void Update() => BatchedUpdate();

    /// <summary>Counts down and plays one vocal sound (the only PlayVocalSound call here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate()
    {
        if (!sounds || (data && data.Dead)) return;
        counter += Time.deltaTime;
        if (counter < next) return;
        counter = 0f;
        next = UnityEngine.Random.Range(minTime, maxTime);
        sounds.PlayVocalSound(0, 1f, transform.position);
    }
}
