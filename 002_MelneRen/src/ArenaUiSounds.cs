/*
 * Plays UI sound effects through a ring of eight non-spatial AudioSources created under the owner
 * transform, taking clip, volume, pitch and mixer group from the SoundPlayer service's sound bank.
 * Resolve fetches the player and a sound effect and leaves it in the effect field, which Voice
 * then reads, so a successful lookup must come right before each Voice call. CaptureMenuHover
 * stores one hover path in a static field that every instance shares. Errors are caught and logged
 * once per instance. After Dispose nothing plays, and the voice root is destroyed once the longest
 * clip still playing has finished.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;

// Plays the game's own UI click effect from its loaded mixer.
internal sealed class ArenaUiSounds : IDisposable
{
    /// <summary>
    /// Stays null until CaptureMenuHover accepts a path, so hover playback and HoverReference have
    /// nothing to use before then.
    /// </summary>
    static AudioPathData menuHover;
    /// <summary>
    /// Fixed pool of eight voices used round-robin, so a ninth overlapping sound stops the oldest
    /// one.
    /// </summary>
    private readonly AudioSource[] voices = new AudioSource[8];

    internal ArenaUiSounds(Transform owner) { this.owner = owner; }

    internal static string HoverReference =>
        menuHover == null ? "" : menuHover.Category + "/" + menuHover.Effect;

    /// <summary>
    /// Replaces the stored path only when EnterRef parses and both Category and Effect are
    /// non-empty; any other input leaves the previous capture in place.
    /// </summary>
    internal static void CaptureMenuHover(UISounds sound)
    {
        if (!(bool)sound || string.IsNullOrEmpty(sound.EnterRef))
            return;
        AudioPathData path = null;
        if (AudioPathData.ValidateAndAssignPathData(sound.EnterRef, ref path, null) &&
            path != null && !string.IsNullOrEmpty(path.Category) && !string.IsNullOrEmpty(path.Effect))
            menuHover = path;
    }

    /// <summary>
    /// Looks up the SoundPlayer again on every call, so a replaced service is picked up. Returns
    /// false when the player or bank is missing, when hover is requested before a capture, or when
    /// the first clip type has no clips. Voice indexes clipTypes[0].clips without checking, so it
    /// relies on this test.
    /// </summary>
    private bool Resolve(bool hover)
    {
        player = ServiceLocator.GetService<SoundPlayer>();
        if (!(bool)player || !(bool)player.soundBank)
            return false;
        if (hover && menuHover == null)
            return false;
        effect = hover
            ? player.soundBank.GetSoundEffectNonAlloc(menuHover.Category, menuHover.Effect,
                                                      menuHover.EffectVolume, menuHover.EffectPitch)
            : player.soundBank.GetSoundEffectNonAlloc("UI", "Click");
        return effect?.clipTypes != null && effect.clipTypes.Length != 0 &&
               effect.clipTypes[0].clips != null && effect.clipTypes[0].clips.Length != 0;
    }

    internal void Click() => Play(false);
    internal void Hover() => Play(true);
    /// <summary>
    /// Resolves the stock click first only to take its mixer group, then swaps effect for the
    /// requested one. The requested sound therefore plays through the click's UI group rather than
    /// its own group.
    /// </summary>
    internal void Effect(string category, string name, float volume = 1, float pitch = 1)
    {
        if (disposed) return;
        try
        {
            if (!Resolve(false)) return;
            uiGroup = effect.overrideMixerGroup ? effect.overrideMixerGroup : effect.categoryMixerGroup;
            effect = player.soundBank.GetSoundEffectNonAlloc(category, name);
            if (effect == null || effect.clipTypes == null || effect.clipTypes.Length == 0 ||
                effect.clipTypes[0].clips == null || effect.clipTypes[0].clips.Length == 0) return;
            Voice(volume, pitch, uiGroup);
            Played.Add(category + "/" + name);
            // Keeps the history at 60 entries: adding a 61st removes index 0, which is the oldest.
            if (Played.Count > 60) Played.RemoveAt(0);
        }
        catch (Exception error)
        {
            if (!warned) { warned = true; Debug.LogWarning("MelneRen: UI sound unavailable: " +
                error.GetBaseException().Message); }
        }
    }
    /// <summary>
    /// Shared by all instances; records "category/name" in play order for Effect calls only.
    /// </summary>
    internal static readonly List<string> Played = new List<string>();
    /// <summary>
    /// The warned flag is shared with Effect, so only the first failure of either kind is logged
    /// per instance.
    /// </summary>
    private void Play(bool hover)
    {
        if (disposed)
            return;
        try
        {
            if (!Resolve(hover))
            {
                if (!warned)
                {
                    warned = true;
                    Debug.LogWarning("MelneRen: native UI click sound is not available yet; will retry on the next click.");
                }
                return;
            }
            // A null group lets Voice fall back to the effect's override group or its category
            // group.
            Voice(1f, 1f, null);
        }
        catch (Exception error)
        {
            if (!warned)
            {
                warned = true;
                Debug.LogWarning("MelneRen: UI sound unavailable: " + error.GetBaseException().Message);
            }
        }
    }

    // A transient voice keeps the click independent from pooled SoundPlayer lifetime.
    private UnityEngine.Audio.AudioMixerGroup uiGroup;
    // The UI group of the stock click effect, for sources this mod plays outside Effect.
    internal AudioMixerGroup GetUiMixerGroup() { try { if (!disposed && Resolve(false)) uiGroup = effect.overrideMixerGroup ? effect.overrideMixerGroup : effect.categoryMixerGroup; } catch { } return uiGroup; }
    private void Voice(float volumeScale, float pitchScale, AudioMixerGroup group)
    {
        AudioClip[] clips = effect.clipTypes[0].clips;
        // The integer Random.Range excludes its upper bound, so any index from 0 to Length-1 can
        // be picked; a missing clip skips the play silently.
        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (!clip)
            return;
        // Voices are built lazily on the first play and parented under the owner. They are 2D,
        // ignore the listener pause, and add no reverb or doppler.
        if (!root)
        {
            root = new GameObject("MelneRen UI sounds");
            root.transform.SetParent(owner, false);
            for (int i = 0; i < voices.Length; i++)
            {
                GameObject child = new GameObject("Native UI click " + i);
                child.transform.SetParent(root.transform, false);
                voices[i] = child.AddComponent<AudioSource>();
                voices[i].playOnAwake = false;
                voices[i].loop = false;
                voices[i].spatialBlend = 0f;
                voices[i].dopplerLevel = 0f;
                voices[i].ignoreListenerPause = true;
                voices[i].reverbZoneMix = 0f;
            }
        }
        AudioSource voice = voices[next];
        next = (next + 1) % voices.Length;
        // Stopping first cuts off whatever this reused voice was still playing.
        voice.Stop();
        voice.priority = effect.priority;
        float rolledPitch = UnityEngine.Random.Range(effect.pitch.x, effect.pitch.y) * effect.category.pitchMultiplier;
        // A rolled pitch of exactly 0 is replaced by 1 so the clip still advances. For example, a
        // range of (0.9, 1.1) with multiplier 1 and pitchScale 1 yields a pitch between 0.9 and
        // 1.1.
        voice.pitch = (rolledPitch == 0f ? 1f : rolledPitch) * pitchScale;
        voice.volume = UnityEngine.Random.Range(effect.volume.x, effect.volume.y)
                       * effect.category.volumeMultiplier * volumeScale;
        // A caller's group wins, then the effect's override group, then its category group.
        voice.outputAudioMixerGroup = group ? group
                                            : effect.overrideMixerGroup ? effect.overrideMixerGroup
                                                                        : effect.categoryMixerGroup;
        voice.clip = clip;
        // The game keeps recently played clips alive only when its own event marks them.
        TouchClip?.Invoke(player, new object[] { clip });
        voice.Play();
    }

    /// <summary>
    /// Resolved once by reflection; when SoundPlayer has no such method the field is null and the
    /// call in Voice is skipped.
    /// </summary>
    static readonly System.Reflection.MethodInfo TouchClip =
        AccessTools.Method(typeof(SoundPlayer), "UpdateClipAge");

    /// <summary>
    /// Repeated calls return at once; a pool that was never built needs no cleanup.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        if (!root)
            return;

        // Do not let the mod destroy SoundPlayer or its effect assets.  This component owns only
        // temporary voices.
        float lifetime = 0f;
        foreach (AudioSource voice in voices)
        {
            if (!voice || !voice.isPlaying || !voice.clip)
                continue;
            // Remaining time is clip length divided by absolute pitch, with pitch floored at 0.01.
            // A 0.5 s clip at pitch 2 gives 0.25 s, and a pitch of 0 gives 100 times the length.
            // With no voice playing, lifetime stays 0 and the root is destroyed without delay.
            lifetime = Mathf.Max(lifetime, voice.clip.length / Mathf.Max(0.01f, Mathf.Abs(voice.pitch)));
        }
        UnityEngine.Object.Destroy(root, lifetime);
        effect = null;
    }

    private readonly Transform owner;
    private SoundPlayer player;
    private SoundEffectInstance effect;
    private GameObject root;
    /// <summary>
    /// Index of the voice that the next play reuses; always in 0..7.
    /// </summary>
    private int next;
    private bool disposed, warned;
}
