/*
 * Provides runtime helpers for arena combat. A uniform grid returns candidate entry indices near a
 * point on the XZ plane. A component holds back a ranged unit's first shot until it has faced its
 * target for a moment after release. A static sound system plays timed spell cues: it loads WAV
 * clips listed in a hashed manifest on the first Begin and hands out Track objects that callers
 * fill with chained cue methods. Callers then drive each track with Advance using the track's
 * current time, finish it with End, and tear everything down with Release, while pooled audio
 * sources and cached clips are shared static state across all tracks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Landfall.TABS;

// Neighbour grid for combat data. Positions are projected on the XZ plane. A
// radius that does not fit the index falls back to every entry, so no query
// can skip a target.
internal sealed class ArenaSpatialIndex {
    /// <summary>
    /// Cell edge length in world units; Coordinate floors value/6, so x = -0.5 lands in cell -1 and
    /// x = 5.9 in cell 0.
    /// </summary>
    private const float Size = 6f;
    private struct Cell : IEquatable<Cell> {
        internal int X, Z;
        public bool Equals(Cell other) { return X == other.X && Z == other.Z; }
        public override bool Equals(object other) { return other is Cell && Equals((Cell)other); }
        public override int GetHashCode() { return X * 397 ^ Z; }
    }
    private readonly Dictionary<Cell, List<int>> cells = new Dictionary<Cell, List<int>>();
    /// <summary>
    /// Emptied cell lists are kept here and popped by Add, so rebuilding the grid after Clear
    /// reuses lists instead of allocating new ones.
    /// </summary>
    private readonly Stack<List<int>> spare = new Stack<List<int>>();
    /// <summary>
    /// Holds every added index in insertion order and is the result whenever the grid is bypassed.
    /// </summary>
    private readonly List<int> all = new List<int>();
    private static int Coordinate(float value) { return (int)Math.Floor(value / Size); }
    internal void Clear() {
        // Each list is emptied before it is pushed, so Add can pop one and append to it directly.
        foreach (List<int> cell in cells.Values) { cell.Clear(); spare.Push(cell); }
        cells.Clear(); all.Clear();
    }
    internal void Add(int index, float x, float z) {
        Cell key = new Cell { X = Coordinate(x), Z = Coordinate(z) };
        List<int> cell;
        if (!cells.TryGetValue(key, out cell)) { cell = spare.Count > 0 ? spare.Pop() : new List<int>(); cells.Add(key, cell); }
        // Indices are not deduplicated; adding the same index twice makes it appear twice in its
        // cell, in all and in query results.
        cell.Add(index); all.Add(index);
    }
    internal void Query(float x, float z, float radius, List<int> result) {
        result.Clear();
        // On this path, and on the cell-count fallback below, results come back in insertion order
        // and unsorted.
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius > 128f) { result.AddRange(all); return; }
        // A negative radius is treated as zero, which scans only the cell containing the point.
        radius = Math.Max(0f, radius);
        int minX = Coordinate(x - radius), maxX = Coordinate(x + radius), minZ = Coordinate(z - radius), maxZ = Coordinate(z + radius);
        // Example: radius 10 at x = z = 0 spans cells -2..1 on both axes, which is 16 cells; with
        // 7 entries 16 > 14, so every entry is returned. The long cast keeps the product from
        // overflowing.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > (long)all.Count * 2) { result.AddRange(all); return; }
        for (int cx = minX; cx <= maxX; cx++) for (int cz = minZ; cz <= maxZ; cz++) {
            List<int> cell;
            if (cells.TryGetValue(new Cell { X = cx, Z = cz }, out cell)) result.AddRange(cell);
        }
        // Only the grid path sorts. Whole cells are taken, so results can include entries farther
        // away than radius and callers must still check distance.
        result.Sort();
    }
}

// Direction-only release gate: a ranged unit's first shot after release waits
// until it faces its target.
internal sealed class ArenaSpawnAimGate : MonoBehaviour {
    /// <summary>
    /// Release delay, continuous facing time in seconds, and the minimum dot product for counting
    /// as facing (about 26 degrees off-axis).
    /// </summary>
    private const float MinimumAfterRelease = 0.12f, MinimumFacingTime = 0.08f, MinimumFacingDot = 0.9f;
    private Unit unit;
    private WeaponHandler weapons;
    private Rigidbody target;
    /// <summary>
    /// Negative values mean not released yet and not currently facing.
    /// </summary>
    private float releasedAt = -1f, facingSince = -1f;
    private bool fired;
    /// <summary>
    /// Returns null for a missing unit or api, a placeable building, or a non-ranged unit. A
    /// returned gate blocks every shot until Release is called.
    /// </summary>
    internal static ArenaSpawnAimGate Arm(Unit troop) {
        if (!troop || !troop.api || troop.GetComponent<ArenaPlaceableBuilding>()) return null;
        bool ranged = troop.api.IsRangedUnit;
        // Only weapons whose nearest parent Unit is this troop count, so weapons belonging to
        // nested units do not mark it ranged.
        if (!ranged) foreach (Weapon weapon in troop.GetComponentsInChildren<Weapon>(true)) if (weapon && weapon.GetComponentInParent<Unit>() == troop && (weapon is RangeWeapon || weapon.isRange)) { ranged = true; break; }
        if (!ranged) return null;
        ArenaSpawnAimGate gate = troop.gameObject.AddComponent<ArenaSpawnAimGate>();
        gate.unit = troop; gate.AttachWeapons(); return gate;
    }
    private void AttachWeapons() {
        if (weapons || !unit || !unit.WeaponHandler) return;
        weapons = unit.WeaponHandler; weapons.AttackStarted += OnAttackStarted;
    }
    /// <summary>
    /// Starts the release clock and forgets the previous target; calling it again restarts both
    /// timers.
    /// </summary>
    internal void Release() { releasedAt = Time.time; facingSince = -1f; target = null; }
    internal bool CanFire(Rigidbody targetRig, Vector3 targetPosition) {
        // After the first attack following release, the gate always allows firing.
        if (fired) return true;
        if (releasedAt < 0f || !unit || !unit.data || unit.data.Dead || !unit.data.mainRig) return false;
        AttachWeapons();
        // Switching to a different target rigidbody restarts the facing timer.
        if (targetRig != target) { target = targetRig; facingSince = -1f; }
        Vector3 origin = unit.data.characterForwardObject ? unit.data.characterForwardObject.position : unit.data.mainRig.position;
        Vector3 forward = unit.data.characterForwardObject ? unit.data.characterForwardObject.forward : unit.transform.forward;
        Vector3 toTarget = (targetRig ? targetRig.position : targetPosition) - origin;
        // Both vectors are flattened so a height difference alone never fails the facing test.
        forward.y = toTarget.y = 0f;
        // When the target is within about 3 cm horizontally, there is no usable direction and the
        // direction test is skipped, so the unit counts as facing.
        if (toTarget.sqrMagnitude >= 0.001f) {
            if (forward.sqrMagnitude < 0.001f || Vector3.Dot(forward.normalized, toTarget.normalized) < MinimumFacingDot) { facingSince = -1f; return false; }
        }
        if (facingSince < 0f) facingSince = Time.time;
        // Example: released at 1.00 and facing from 1.10; at 1.15 the release wait is met but
        // facing has lasted only 0.05, so the result is false; at 1.18 it is true.
        return Time.time - releasedAt >= MinimumAfterRelease && Time.time - facingSince >= MinimumFacingTime;
    }
    private void OnAttackStarted(Unit attacker, Vector3 position, Rigidbody targetRig, Vector3 forceDirection, WeaponHandler.ForceWeapon weapon) {
        // Attacks before Release are ignored. The first attack afterwards marks the gate as fired
        // and removes the component, and OnDestroy then unsubscribes.
        if (releasedAt >= 0f) { fired = true; Destroy(this); }
    }
    private void OnDestroy() { if (weapons) weapons.AttackStarted -= OnAttackStarted; }
}

internal static class ArenaSpellAudio {
    /// <summary>
    /// Once failed is set, Load is not retried until Release resets both flags.
    /// </summary>
    private static bool loaded, failed;
    private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>(), generated = new Dictionary<string, AudioClip>();
    private static readonly List<Track> tracks = new List<Track>();
    private static readonly Stack<AudioSource> free = new Stack<AudioSource>();
    private static GameObject root;
    private const float Volume = .7f;
    internal static string Folder {
        get { return Path.Combine(ArenaWhirlpoolAssets.DirectoryPath, "Sounds"); }
    }

    private sealed class Manifest { public int schema; public Dictionary<string, string> sounds; }
    /// <summary>
    /// At and Until are in track time seconds; Until is used only by looping cues.
    /// </summary>
    internal sealed class Cue { internal double At, Until; internal AudioClip Clip; internal bool Loop, Started, Stopped, Paused; internal AudioSource Source; internal Vector3 Where; }
    internal sealed class Track {
        internal readonly List<Cue> Cues = new List<Cue>();
        internal float Gain = 1f;
        internal float Pitch = 1f;
        internal Func<Vector3> Follow;
        internal double Time;
        internal bool Done;
        internal Vector3 Position;
        /// <summary>
        /// The duration is scaled by Pitch so the sound keeps its length at the played pitch. For
        /// example, Pitch 1.5 and 2 seconds builds a 3-second clip that plays for 2 seconds.
        /// </summary>
        internal Track Timed(string kind, double seconds, Func<float, float[]> make, double at) { return OneShot(Generated(kind, seconds * Pitch, make), at); }
        internal Track Following(Func<Vector3> where) { Follow = where; return this; }
        /// <summary>
        /// Repositions only the most recently added cue; with no cues it does nothing.
        /// </summary>
        internal Track From(Vector3 where) { if (Cues.Count > 0) Cues[Cues.Count - 1].Where = where; return this; }
        internal Track OneShot(string name, double at) { return Add(Clip(name), at, 0, false); }
        internal Track OneShot(AudioClip clip, double at) { return Add(clip, at, 0, false); }
        internal Track Loop(string name, double from, double until) { return Add(Clip(name), from, until, true); }
        /// <summary>
        /// A null clip, such as an unknown name or a failed load, is silently dropped so the chain
        /// keeps working.
        /// </summary>
        private Track Add(AudioClip clip, double at, double until, bool loop) { if (clip) Cues.Add(new Cue { Clip = clip, At = at, Until = until, Loop = loop, Where = Position }); return this; }
    }

    internal static Track Begin(Vector3 position, Landfall.TABS.UnitBlueprint card) {
        // Card stats are percentages with a default of 100, which gives gain and pitch of 1.
        Track track = new Track { Position = position, Gain = ArenaCardStats.Get(card, ArenaCardStat.SoundVolume, 100f) / 100f, Pitch = ArenaCardStats.Get(card, ArenaCardStat.SoundPitch, 100f) / 100f };
        // A load failure is logged and the track is still returned; cues that look up clips by
        // name then resolve to nothing.
        try { Load(); } catch (Exception error) { failed = true; MelneRen.Instance?.LogBuilding("Spell sounds unavailable: " + error.Message, true); }
        tracks.Add(track);
        return track;
    }

    internal static void Advance(Track track, double time, bool playing) {
        if (track == null || track.Done) return;
        track.Time = time;
        foreach (Cue cue in track.Cues) {
            if (cue.Stopped) continue;
            if (!cue.Started && time >= cue.At) {
                // A one-shot cue reached more than half a second late is skipped entirely instead
                // of starting mid-clip.
                if (!cue.Loop && time - cue.At > .5) { cue.Started = cue.Stopped = true; continue; }
                cue.Started = true;
                cue.Source = Voice();
                if (!cue.Source) { cue.Stopped = true; continue; }
                float gain = Volume * track.Gain;
                cue.Source.transform.position = track.Follow != null ? track.Follow() : cue.Where;
                // Gains above 1 cannot be set through volume, so the clip is rebuilt with the
                // boost baked in.
                cue.Source.clip = gain > 1f ? Louder(cue.Clip, gain) : cue.Clip;
                cue.Source.loop = cue.Loop;
                cue.Source.volume = Mathf.Min(1f, gain);
                cue.Source.pitch = track.Pitch;
                if (!cue.Loop)
                    cue.Source.time = Mathf.Clamp((float)((time - cue.At) * track.Pitch), 0, Mathf.Max(0f, cue.Clip.length - .01f));
                cue.Source.Play();
            }
            if (cue.Started && cue.Source) {
                if (track.Follow != null) cue.Source.transform.position = track.Follow();
                // While paused, the stop checks below are skipped, so paused cues are never
                // released here.
                if (!playing) { if (cue.Source.isPlaying) { cue.Source.Pause(); cue.Paused = true; } continue; }
                if (cue.Paused) { cue.Source.UnPause(); cue.Paused = false; }
                if (cue.Loop) {
                    double left = cue.Until - time;
                    // Fades over the last quarter second; with 0.1 s left the volume factor is
                    // 0.4, and at zero the cue is released.
                    cue.Source.volume = Mathf.Min(1f, Volume * track.Gain) * Mathf.Clamp01((float)(left / .25));
                    if (left <= 0) Release(cue);
                } else if (!cue.Source.isPlaying) Release(cue);
            }
        }
    }

    /// <summary>
    /// Done makes later Advance calls return immediately.
    /// </summary>
    internal static void End(Track track) {
        if (track == null) return;
        track.Done = true;
        foreach (Cue cue in track.Cues) Release(cue);
        tracks.Remove(track);
    }
    /// <summary>
    /// Iterates a copy because End removes each track from the list.
    /// </summary>
    internal static void StopAll() { foreach (Track track in tracks.ToArray()) End(track); }
    /// <summary>
    /// Clears the clip before pooling so the source holds no reference to it.
    /// </summary>
    private static void Release(Cue cue) { cue.Stopped = true; if (cue.Source) { cue.Source.Stop(); cue.Source.clip = null; free.Push(cue.Source); cue.Source = null; } }

    // Reuse sources instead of allocating one voice per cue.
    private static AudioSource Voice() {
        // A pooled source that has since been destroyed is discarded and a new one is created. The
        // 3D settings are reapplied on reuse.
        if (free.Count > 0) { AudioSource reused=free.Pop(); if(reused){ Spatial(reused); return reused; } }
        // The voice parent survives scene loads so pooled sources stay valid.
        if (!root) { root = new GameObject("MelneRen spell sounds"); UnityEngine.Object.DontDestroyOnLoad(root); }
        GameObject child = new GameObject("Spell voice");
        child.transform.SetParent(root.transform, false);
        AudioSource source = child.AddComponent<AudioSource>();
        source.playOnAwake = false; source.dopplerLevel = 0; source.reverbZoneMix = 0;
        Spatial(source);
        // Routes the voice into the mixer group of the game's UI click sound effect when it can be
        // found; any error leaves the default output.
        try { SoundPlayer player = ServiceLocator.GetService<SoundPlayer>(); SoundEffectInstance last = player && player.soundBank ? player.soundBank.GetSoundEffectNonAlloc("UI", "Click", 1f, 1f) : null; if (last != null) source.outputAudioMixerGroup = last.overrideMixerGroup ? last.overrideMixerGroup : last.categoryMixerGroup; } catch (Exception) { }
        return source;
    }
    private static void Spatial(AudioSource source) { source.spatialBlend = 1f; source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 12f; source.maxDistance = 150f; }

    private static readonly Dictionary<string, AudioClip> louder = new Dictionary<string, AudioClip>();
    private static AudioClip Louder(AudioClip clip, float factor) {
        // The factor is rounded to tenths for caching, so 1.26 uses the clip keyed name*1.3.
        factor = Mathf.Round(factor * 10f) / 10f;
        string key = clip.name + "*" + factor.ToString("0.0");
        AudioClip found;
        if (louder.TryGetValue(key, out found) && found) return found;
        float[] data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        // Tanh soft-clips every boosted sample into the range (-1, 1).
        for (int i = 0; i < data.Length; i++) data[i] = (float)Math.Tanh(data[i] * factor);
        AudioClip gained = AudioClip.Create(key, clip.samples, clip.channels, clip.frequency, false);
        gained.SetData(data, 0); gained.hideFlags = HideFlags.HideAndDontSave;
        // Above 64 cached clips, the whole cache is destroyed and cleared before the new clip is
        // added.
        if (louder.Count > 64) { foreach (AudioClip old in louder.Values) if (old) UnityEngine.Object.Destroy(old); louder.Clear(); }
        louder[key] = gained;
        return gained;
    }
    private static void Load() {
        if (loaded || failed) return;
        // The manifest maps sound file paths, relative to the Sounds folder, to expected hashes;
        // schema must be 1.
        Manifest manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(Folder, "SpellSounds.json")));
        if (manifest == null || manifest.schema != 1 || manifest.sounds == null) throw new InvalidDataException("Invalid spell sound manifest.");
        foreach (KeyValuePair<string, string> entry in manifest.sounds) {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, entry.Key));
            // The comparison ignores case. Any mismatch or read error aborts the load, loaded
            // stays false, and Begin then sets failed.
            if (!string.Equals(ArenaPreviewDisk.Hash(bytes), entry.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Spell sound hash mismatch: " + entry.Key);
            // Clips are keyed by file name without extension, so a later entry with the same base
            // name replaces an earlier one.
            clips[Path.GetFileNameWithoutExtension(entry.Key)] = Wave(entry.Key, bytes);
        }
        loaded = true;
    }
    internal static AudioClip Clip(string name) { AudioClip clip; return clips.TryGetValue(name, out clip) ? clip : null; }

    internal static AudioClip Wave(string name, byte[] bytes, bool allowStereo = false) {
        using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes))) {
            // Checks the RIFF header and skips the overall size field.
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV: "+name); reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV: "+name);
            int channels = 0, sampleRate = 0, bits = 0; float[] samples = null;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length) {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                // Chunks are padded to an even length, so an odd size skips one extra byte.
                long next = reader.BaseStream.Position + size + (size & 1);
                // Reads the format, channel count and sample rate, skips byte rate and block
                // align, then reads bits per sample.
                if (id == "fmt ") { short format = reader.ReadInt16(); channels = reader.ReadInt16(); sampleRate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16(); if (format != 1) throw new InvalidDataException("Only PCM WAV: "+name); }
                else if (id == "data") { if (bits != 16 || (channels != 1 && !(allowStereo && channels == 2))) throw new InvalidDataException("Only mono 16-bit WAV: "+name); samples = new float[size/2]; for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f; }
                // Clamping to the stream length ends the loop on a truncated chunk.
                reader.BaseStream.Position = Math.Min(next, reader.BaseStream.Length);
            }
            // A missing data chunk or a sample rate below 8000 Hz is rejected.
            if (samples == null || sampleRate < 8000) throw new InvalidDataException("Empty WAV: "+name);
            // The frame count is the sample count divided by channels, since the data is
            // interleaved.
            AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, sampleRate, false);
            clip.SetData(samples, 0); clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }

    internal static AudioClip Generated(string kind, double seconds, Func<float, float[]> make) {
        // Duration is rounded to hundredths and clamped to 0.05–60 s; for example, 0.123 becomes
        // 0.12 with key kind:0.12.
        float duration = Mathf.Clamp((float)Math.Round(seconds, 2), .05f, 60f);
        string key = kind + ":" + duration.ToString("0.00"); AudioClip found;
        if (generated.TryGetValue(key, out found) && found) return found;
        // make must return mono samples at 44100 Hz; the clip's length follows the array length,
        // not the duration.
        float[] samples = make(duration); AudioClip clip = AudioClip.Create(key, samples.Length, 1, 44100, false);
        clip.SetData(samples, 0); clip.hideFlags = HideFlags.HideAndDontSave;
        // Above 64 entries, clips that no unstopped cue uses are evicted before the new one is
        // added.
        if (generated.Count > 64) { foreach (string oldKey in new List<string>(generated.Keys)) { AudioClip old = generated[oldKey]; if (!old || !InUse(old)) { if (old) UnityEngine.Object.Destroy(old); generated.Remove(oldKey); } } }
        generated[key] = clip;
        return clip;
    }

    private static bool InUse(AudioClip clip) {
        foreach (Track track in tracks) foreach (Cue cue in track.Cues) if (!cue.Stopped && cue.Clip == clip) return true;
        return false;
    }

    /// <summary>
    /// Full teardown: stops every track, destroys all cached clips and the voice parent, and resets
    /// the flags so the next Begin reloads the manifest.
    /// </summary>
    internal static void Release() {
        StopAll();
        foreach (AudioClip clip in clips.Values) if (clip) UnityEngine.Object.Destroy(clip);
        foreach (AudioClip clip in generated.Values) if (clip) UnityEngine.Object.Destroy(clip);
        foreach (AudioClip clip in louder.Values) if (clip) UnityEngine.Object.Destroy(clip);
        louder.Clear();
        clips.Clear(); generated.Clear(); free.Clear();
        if (root) UnityEngine.Object.Destroy(root);
        loaded = failed = false;
    }
}
