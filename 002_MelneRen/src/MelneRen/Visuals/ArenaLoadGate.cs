/*
 * Holds back the end of a startup loading screen and its audio until loading finishes.
 * ArenaLoadGate issues a generation token, collects the hide action and callbacks offered while
 * pending, and runs them only for the current token. While ArenaLoadingAudio is Current, the
 * listener is paused, the music obeys that pause, and Harmony prefixes defer PlaySong and block
 * entering battle.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ToyBox;
using Landfall.TABS;
using Landfall.TABS.GameState;


// ---------------------------------------------------- Startup loading screen

internal sealed class ArenaLoadGate
{
    Action<Action> reveal;
    Action callbacks;
    internal bool Pending { get; private set; }
    internal int Generation { get; private set; }
    /// <summary>
    /// Begin invalidates earlier tokens, so a token of 3 fails once Begin has returned 4.
    /// </summary>
    internal int Begin()
    {
        Cancel();
        Pending = true;
        return Generation;
    }
    internal bool IsCurrent(int generation)
    {
        return Pending && Generation == generation;
    }
    internal bool Defer(Action<Action> hideScreen, Action onFinished)
    {
        if (!Pending) return false;
        reveal = hideScreen;
        callbacks += onFinished;
        return true;
    }

    internal bool Complete(int generation)
    {
        if (!IsCurrent(generation)) return false;
        Action<Action> hold = reveal;
        Action releases = callbacks;
        // State is cleared before anything runs, so a callback that calls Begin is not undone. A
        // deferred hide action receives the chained callbacks instead of them running here.
        Pending = false;
        reveal = null;
        callbacks = null;
        if (hold != null) hold(releases);
        else releases?.Invoke();
        return true;
    }

    internal void Cancel()
    {
        Generation++;
        Pending = false;
        reveal = null;
        callbacks = null;
    }
}

// ---------------------------------- Loading-time music and battle audio

internal sealed class ArenaLoadingAudio : IDisposable
{
    internal static ArenaLoadingAudio Current;
    readonly bool previousPause;
    readonly System.Collections.Generic.Dictionary<AudioSource, bool> ignored =
        new System.Collections.Generic.Dictionary<AudioSource, bool>();
    MusicHandler music;
    string pending;
    bool disposed;

    internal ArenaLoadingAudio()
    {
        previousPause = AudioListener.pause;
        Current = this;
        AudioListener.pause = true;
        Hold(ServiceLocator.GetService<MusicHandler>());
    }
    void Hold(MusicHandler handler)
    {
        if (!handler) return;
        music = handler;
        foreach (AudioSource source in handler.GetComponentsInChildren<
            AudioSource>(true))
        {
            if (!source || ignored.ContainsKey(source)) continue;
            ignored.Add(source, source.ignoreListenerPause);
            // Forced to false so the listener pause silences the music; the old value is restored
            // on release.
            source.ignoreListenerPause = false;
        }
    }
    internal bool Defer(MusicHandler handler, string song)
    {
        if (disposed) return false;
        Hold(handler);
        pending = song;
        return true;
    }
    internal void Release(bool completed)
    {
        if (disposed) return;
        disposed = true;
        if (ReferenceEquals(Current, this)) Current = null;
        foreach (var item in ignored)
            if (item.Key) item.Key.ignoreListenerPause = item.Value;
        ignored.Clear();
        AudioListener.pause = previousPause;
        // Only a completed release plays the last requested song; Dispose drops it.
        if (completed && music && !string.IsNullOrEmpty(pending))
        {
            var current = HarmonyLib.AccessTools.Field(typeof(MusicHandler),
                "m_currentSong").GetValue(music) as SongInstance;
            // Silence the current song before starting the deferred track.
            if (current == null || current.songRef != pending)
                foreach (AudioSource source in music.GetComponentsInChildren<
                    AudioSource>(true))
                    if (source) { source.Stop(); source.volume = 0; }
            music.PlaySong(pending);
        }
        music = null;
        pending = null;
    }
    public void Dispose() { Release(false); }
}

[HarmonyPatch(typeof(MusicHandler), nameof(MusicHandler.PlaySong))]
internal static class ArenaLoadingMusic
{
    /// <summary>
    /// Returning false skips the original PlaySong while the loading audio stores the request.
    /// </summary>
    static bool Prefix(MusicHandler __instance, string songRef)
    {
        return ArenaLoadingAudio.Current == null ||
            !ArenaLoadingAudio.Current.Defer(__instance, songRef);
    }
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EnterBattleState))]
internal static class ArenaLoadingBattle
{
    static bool Prefix()
    {
        // Battle entry is skipped while MelneRen.Selected is true and loading audio is current.
        return !MelneRen.Selected || ArenaLoadingAudio.Current == null;
    }
}
