/*
 * Loads a JSON layout and an OBJ prop file from a folder, moves this object's children into a
 * scaled room and a flattened wall group, and clones named props into three groups of keyframe
 * tracks: toys, flight and shards. Toys are posed every frame from unscaled time on a shared loop.
 * Flight and shards are posed from round time minus 180 s once the session reports overtime. The
 * rocket's state (launched, launchPlayed, broken, rocketTime) is cleared only by ResetRocket.
 * Initialize must run before Update, because Update reads the layout and track lists it fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Dummiesman;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

// Authored clock, planned route motion, and the rocket's one openly ignited life.
internal sealed class ArenaPlayroomLife : MonoBehaviour
{
    /// <summary>
    /// Floats per keyframe: position xyz at 0-2, rotation quaternion xyzw at 3-6 and scale xyz at
    /// 7-9, as read in Track.Pose.
    /// </summary>
    const int Stride = 10;
    /// <summary>
    /// Flight time in seconds at which the launch clip starts; if Fly first sees a later time, the
    /// clip starts that far in instead.
    /// </summary>
    const float LaunchSoundAt = 0.16f;
    /// <summary>
    /// Period of the wind-up sound: UpdateToys plays it once each time floor(time / 10) changes,
    /// e.g. at 10, 20 and 30 s of unscaled time.
    /// </summary>
    const float MouseLoop = 10f;
    const float RoomScale = 1.05f;
    const float WallHeight = 0.75f;
    /// <summary>
    /// Floor height for Track.Pose squash, which pulls y toward this value by up to a quarter of
    /// its height above it.
    /// </summary>
    const float FloorY = -1.92f;
    /// <summary>
    /// Children whose names start with these prefixes stay directly under this transform and are
    /// not moved into room or walls.
    /// </summary>
    static readonly string[] ArenaParts = { "Red_|_", "Blue_|_", "Ball_pit_|_", "Bridge_|_" };
    /// <summary>
    /// Children with these prefixes go under the flattened walls group, except names starting with
    /// "Window_seat", which go to room.
    /// </summary>
    static readonly string[] WallParts = { "WF_", "Window_|_", "Windowsill_|_", "Wall_|_" };

    Transform room, walls;
    Layout layout;
    Transform shelfRocket, exitPane, rocket, flightRoot, shardRoot;
    Light glow;
    AudioSource windup, engine, launch, glass;
    AudioClip windupClip;
    /// <summary>
    /// launched, launchPlayed and broken are one-shot latches for the current overtime; only
    /// ResetRocket clears them.
    /// </summary>
    bool launched, launchPlayed, broken, toySounds;
    readonly List<Track> toys = new List<Track>();
    readonly List<Track> flight = new List<Track>();
    readonly List<Track> shards = new List<Track>();
    readonly List<AudioSource> rolls = new List<AudioSource>();
    /// <summary>
    /// Last flight time passed to Fly; -1 means the rocket has not flown since the last reset.
    /// </summary>
    float rocketTime = -1f;
    /// <summary>
    /// Last wind-up period index seen; -1 makes the first UpdateToys call count as a new period.
    /// </summary>
    int mouseLoop = -1;

    internal void Initialize(ArenaLavaEffects fx, string folder)
    {
        // True when the part's name starts with any of the prefixes, compared ordinally.
        bool Is(Transform part, string[] prefixes) =>
            Array.FindIndex(prefixes, prefix => part.name.StartsWith(prefix, StringComparison.Ordinal)) >= 0;
        layout = JsonConvert.DeserializeObject<Layout>(File.ReadAllText(Path.Combine(folder, "WindowFort_Layout.json")));
        if (layout == null || layout.schema != 1 || layout.tracks == null || layout.overtime == null)
            throw new InvalidDataException("Unrecognized Playroom layout.");
        // Null when no child has this name; each later use checks it first.
        shelfRocket = transform.Find(layout.shelf_rocket);
        room = new GameObject("Playroom room").transform;
        room.SetParent(transform, false);
        // The scale applies to everything placed under room, including walls, flight and shards,
        // so their local positions are scaled too.
        room.localScale = Vector3.one * RoomScale;
        room.localPosition = new Vector3(0f, 0.095999904f, 0f);
        walls = new GameObject("Playroom low walls").transform;
        walls.SetParent(room, false);
        // Walls sit inside the already scaled room, so wall parts end up at 1.05 × 0.75 ≈ 0.79 of
        // their height.
        walls.localScale = new Vector3(1f, WallHeight, 1f);
        walls.localPosition = new Vector3(0f, -0.48f, 0f);
        // Children are copied to a list first, because reparenting while enumerating the transform
        // would change the sequence being walked.
        var parts = new List<Transform>();
        // walls is already a child of room, not of this transform, so only room has to be skipped.
        foreach (Transform child in transform) if (child != room) parts.Add(child);
        foreach (var part in parts)
            if (!Is(part, ArenaParts))
                part.SetParent(Is(part, WallParts) && !part.name.StartsWith("Window_seat", StringComparison.Ordinal) ? walls : room, false);
        // The loaded props act as a hidden template: parts are cloned from it by name below, and
        // it is destroyed once the tracks are built.
        var props = new OBJLoader().Load(Path.Combine(folder, "WindowFort_AmbientProps.obj"));
        props.transform.SetParent(transform, false);
        props.SetActive(false);
        // Each mesh is registered with fx.Own before the template goes away; clones keep referring
        // to these shared meshes.
        foreach (var filter in props.GetComponentsInChildren<MeshFilter>(true)) fx.Own(filter.sharedMesh);
        // Prop materials with one of these base names are swapped for a flat unlit colour.
        var replacements = new Dictionary<string, Material>
        {
            { "WF_Glass", fx.Unlit("Playroom glass", new Color(0.72f, 0.89f, 0.95f, 0.2f), Texture2D.whiteTexture, 3005) },
            { "WF_GlassGlint", fx.Unlit("Playroom glass glint", new Color(0.9f, 0.97f, 1f, 0.55f), Texture2D.whiteTexture, 3006) },
            { "WF_FlameAmber", fx.Unlit("Rocket flame", new Color(1f, 0.62f, 0.24f, 0.82f), Texture2D.whiteTexture, 3010) },
            { "WF_FlameCore", fx.Unlit("Rocket flame core", new Color(1f, 0.95f, 0.72f, 0.95f), Texture2D.whiteTexture, 3011) },
            { "WF_Smoke", fx.Unlit("Rocket smoke", new Color(0.92f, 0.9f, 0.86f, 0.42f), Texture2D.whiteTexture, 3008) },
        };
        // Remembers which materials are already registered, so a material shared by several
        // renderers is passed to fx.Own and tuned only once.
        var owned = new HashSet<Material>();
        foreach (var renderer in props.GetComponentsInChildren<MeshRenderer>(true))
        {
            // sharedMaterials returns a new array, so edits take effect only when it is assigned
            // back below.
            var materials = renderer.sharedMaterials;
            bool replaced = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (!materials[i]) continue;
                // The " (Instance)" suffix Unity adds to instanced material names is stripped so
                // the name matches a key.
                if (replacements.TryGetValue(materials[i].name.Replace(" (Instance)", "").Trim(), out var replacement))
                {
                    // The original material is still registered even though the renderer stops
                    // using it.
                    if (owned.Add(materials[i])) fx.Own(materials[i]);
                    materials[i] = replacement;
                    replaced = true;
                }
                else if (owned.Add(materials[i]))
                {
                    fx.Own(materials[i]);
                    // Materials that are not swapped are kept but made low-gloss and non-metallic
                    // when their shader has those properties.
                    if (materials[i].HasProperty("_Glossiness")) materials[i].SetFloat("_Glossiness", 0.12f);
                    if (materials[i].HasProperty("_Metallic")) materials[i].SetFloat("_Metallic", 0f);
                }
            }
            renderer.sharedMaterials = materials;
            // A renderer with any swapped material (glass, flame or smoke) neither casts nor
            // receives shadows.
            if (replaced)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
        // Each glass pane is cloned under walls so it takes their squash; the pane named exit_pane
        // is kept so the break can hide it.
        foreach (var name in layout.glass)
        {
            var pane = Clone(props.transform, name, walls);
            if (name == layout.exit_pane) exitPane = pane;
        }
        flightRoot = new GameObject("Playroom rocket flight").transform;
        flightRoot.SetParent(room, false);
        shardRoot = new GameObject("Playroom window shards").transform;
        shardRoot.SetParent(room, false);
        // Any group other than "toys" or "flight" is handled as shards, for both its list and its
        // parent.
        foreach (var data in layout.tracks)
        {
            // Data must hold whole keyframes, at least one, and fps must be positive, because Pose
            // indexes by keyframe and Duration divides by fps.
            if (data.data == null || data.data.Length < Stride || data.data.Length % Stride != 0 || data.fps <= 0f)
                throw new InvalidDataException("Bad Playroom track: " + data.name);
            var list = data.group == "toys" ? toys : data.group == "flight" ? flight : shards;
            var parent = data.group == "toys" ? room : data.group == "flight" ? flightRoot : shardRoot;
            // Count is the number of keyframes, e.g. 40 floats give 4 frames.
            var track = new Track { Model = Clone(props.transform, data.model, parent), Data = data, Count = data.data.Length / Stride };
            track.Model.name = data.name;
            // Flight squash rises smoothly from 0 at 0.6 s to 1 at 2.4 s of flight time; shards
            // are fully squashed throughout, and toys have no squash.
            if (data.group == "flight") track.Squash = t => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 2.4f, t));
            else if (data.group == "shards") track.Squash = t => 1f;
            list.Add(track);
            // If several tracks use this model, the last one is the one kept.
            if (data.model == "Rocket") rocket = track.Model;
            if (data.model == "RocketFlame")
            {
                var light = new GameObject("Rocket glow");
                light.transform.SetParent(track.Model, false);
                glow = light.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.56f, 0.22f);
                glow.range = 9f;
                // The glow starts dark; Fly sets its intensity.
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
        }
        Destroy(props);
        var sounds = Path.Combine(folder, "Sounds");
        // When the clip is missing, no ball gets a rolling sound.
        var rollClip = fx.Sound(sounds, "toy_roll_loop", false);
        if (rollClip)
        {
            for (int i = 0; i < toys.Count; i++)
            {
                // Only toys whose model starts with "Ball" get a voice, in list order; UpdateToys
                // relies on this order to pair rolls[r] with the r-th ball.
                if (!toys[i].Data.model.StartsWith("Ball", StringComparison.Ordinal)) continue;
                var roll = fx.Voice("Playroom rolling ball");
                // The voice is parented like the ball, so copying the ball's localPosition places
                // the sound on it.
                roll.transform.SetParent(toys[i].Model.parent, false);
                roll.clip = rollClip;
                roll.loop = true;
                roll.spatialBlend = 0.6f;
                roll.minDistance = 6f;
                roll.volume = 0.07744f;
                // Each further ball plays higher and starts at a different point in the clip: the
                // second gets pitch 1.00 and starts 31% in, the third 1.08 and 62%, the fifth 1.24
                // and 24%.
                roll.pitch = 0.92f + 0.08f * rolls.Count;
                roll.time = rollClip.length * (0.31f * rolls.Count % 1f);
                rolls.Add(roll);
            }
        }
        windupClip = fx.Sound(sounds, "toy_windup", false);
        if (windupClip)
        {
            windup = fx.Voice("Playroom wind-up mouse");
            windup.clip = windupClip;
            windup.spatialBlend = 0.6f;
            windup.minDistance = 6f;
            windup.volume = 0.1452f;
            // The wind-up clip does not loop; UpdateToys replays it once per 10-second period.
            windup.transform.SetParent(room, false);
        }
        // Each of these is null when its clip is missing, and every use checks it first.
        launch = Voice(fx, sounds, "rocket_launch", 0.8f, room);
        engine = Voice(fx, sounds, "rocket_flight_loop", 0.55f, room);
        if (engine)
        {
            engine.loop = true;
            engine.minDistance = 10f;
        }
        glass = Voice(fx, sounds, "glass_break", 0.85f, room);
        // Runs in full even here, because the new flightRoot is still active, so the shelf rocket
        // and pane are shown and flight and shards are hidden.
        ResetRocket();
        // Poses the toys once so they are in place before the first Update.
        UpdateToys(Time.unscaledTime);
    }
    /// <summary>
    /// Returns null when the clip is missing; volume scales a shared base of 0.484, so 0.8 gives
    /// about 0.387.
    /// </summary>
    static AudioSource Voice(ArenaLavaEffects fx, string folder, string name, float volume, Transform room)
    {
        var clip = fx.Sound(folder, name, false);
        if (!clip) return null;
        var source = fx.Voice("Playroom " + name.Replace('_', ' '));
        source.clip = clip;
        source.spatialBlend = 0.5f;
        source.volume = 0.484f * volume;
        source.transform.SetParent(room, false);
        return source;
    }
    static Transform Clone(Transform source, string name, Transform parent)
    {
        var found = source.Find(name);
        // A missing model name throws, so a bad layout fails during Initialize rather than during
        // play.
        if (!found) throw new InvalidDataException("Missing Playroom model: " + name);
        var copy = Instantiate(found.gameObject, parent, false).transform;
        copy.name = name;
        return copy;
    }
    void Update()
    {
        UpdateToys(Time.unscaledTime);
        var session = ArenaSession.Current;
        // Toy sounds follow SpellsPlaying, while toy motion runs on unscaled time either way.
        bool playing = session && session.SpellsPlaying;
        SetToySounds(playing);
        if (!session || !session.RoundRunning)
        {
            // With no running round, the rocket is reset only when there is no session or round
            // time is exactly 0; a stopped round with time on the clock keeps the rocket as it
            // was.
            if (!session || session.RoundElapsed == 0f) ResetRocket();
            if (engine && engine.isPlaying) engine.Stop();
            return;
        }
        if (!session.InOvertime)
        {
            // Before overtime, a rocket that has flown is reset if round time has gone back below
            // 180 s.
            if (rocketTime >= 0f && session.RoundElapsed < 180f) ResetRocket();
            return;
        }
        // Flight time counts from 180 s of round time; Fly ignores negative values.
        Fly(session.RoundElapsed - 180f, playing);
    }
    void UpdateToys(float time)
    {
        // The loop is at least 1 s; looping toy tracks wrap at their own length inside it and
        // others hold their last frame.
        var loop = Mathf.Max(1f, layout.toy_loop_seconds);
        // Every toy gets the same phase, e.g. with a 12 s loop at 30 s each toy is posed at 6 s.
        float phase = Mathf.Repeat(time, loop);
        for (int i = 0; i < toys.Count; i++) toys[i].Pose(phase);
        // r advances only on balls, matching the order in which the rolling voices were created.
        for (int i = 0, r = 0; i < toys.Count && r < rolls.Count; i++)
            if (toys[i].Data.model.StartsWith("Ball", StringComparison.Ordinal)) rolls[r++].transform.localPosition = toys[i].Model.localPosition;
        var mouse = toys.Find(x => x.Data.model == "MouseBody");
        if (mouse != null && windup)
        {
            windup.transform.localPosition = mouse.Model.localPosition;
            // For example, at 25 s the period is 2; crossing 30 s makes it 3 and plays the clip
            // once if toy sounds are on.
            int measure = Mathf.FloorToInt(time / MouseLoop);
            // The period is recorded even while sounds are off, so switching them on waits for the
            // next period before playing.
            if (measure != mouseLoop) { mouseLoop = measure; if (toySounds) windup.Play(); }
        }
    }
    void SetToySounds(bool on)
    {
        // Acts only on a change, so calling it every frame does not restart the loops.
        if (on == toySounds) return;
        toySounds = on;
        // Pause rather than Stop, so each roll resumes where it left off.
        for (int i = 0; i < rolls.Count; i++) { if (on) rolls[i].Play(); else rolls[i].Pause(); }
        if (!on && windup) windup.Stop();
    }
    void Fly(float t, bool playing)
    {
        if (t < 0f) return;
        float end = layout.overtime.end_seconds;
        rocketTime = t;
        // The first call after a reset swaps the shelf rocket for the flying one.
        if (!launched)
        {
            launched = true;
            if (shelfRocket) shelfRocket.gameObject.SetActive(false);
            flightRoot.gameObject.SetActive(true);
        }
        // Flight models are shown and posed only before end_seconds; after that they are hidden.
        bool live = t < end;
        if (flightRoot.gameObject.activeSelf != live) flightRoot.gameObject.SetActive(live);
        if (live) for (int i = 0; i < flight.Count; i++) flight[i].Pose(t);
        // Glow ramps up over the first 0.4 s, then flickers between 2.0 and 2.8 from a sine of
        // unscaled time at 31 rad/s.
        if (glow) glow.intensity = live ? Mathf.Clamp01(t / 0.4f) * (2.4f + 0.4f * Mathf.Sin(Time.unscaledTime * 31f)) : 0f;
        if (rocket)
        {
            Vector3 position = rocket.localPosition;
            if (launch)
            {
                launch.transform.localPosition = position;
                // Plays once; if overtime was entered late, the clip starts at the matching
                // offset, e.g. t = 1.0 s starts 0.84 s in, and it is skipped when less than 0.1 s
                // would remain.
                if (!launchPlayed && t >= LaunchSoundAt)
                {
                    launchPlayed = true;
                    float offset = t - LaunchSoundAt;
                    if (offset < launch.clip.length - 0.1f) { launch.time = offset; launch.Play(); }
                }
            }
            if (engine)
            {
                engine.transform.localPosition = position;
                bool withinBreak = t <= layout.overtime.break_seconds;
                // Fades in from 0.9 s to 1.7 s, stays full until break_seconds, then falls
                // linearly to zero at end_seconds; with a break at 4 s and an end at 8 s, t = 6
                // gives half of 0.2662.
                engine.volume = 0.2662f * Mathf.Clamp01((t - 0.9f) / 0.8f) * (withinBreak ? 1f : Mathf.Clamp01((end - t) / (end - layout.overtime.break_seconds)));
                // The engine runs only while spells play, after 0.9 s and before the end;
                // otherwise it is paused so it resumes in place.
                bool wantsPlay = playing && t > 0.9f && live;
                if (wantsPlay && !engine.isPlaying) engine.Play();
                else if (!wantsPlay && engine.isPlaying) engine.Pause();
            }
        }
        // Breaks once per flight; the glass sound plays only if spells are playing at that moment.
        if (!broken && t >= layout.overtime.break_seconds)
        {
            broken = true;
            if (exitPane) exitPane.gameObject.SetActive(false);
            shardRoot.gameObject.SetActive(true);
            if (glass && playing)
            {
                // The sound goes to the rocket when there is one, else to the pane; with no exit
                // pane it keeps its last position.
                if (exitPane) glass.transform.localPosition = rocket ? rocket.localPosition : exitPane.localPosition;
                glass.Play();
            }
        }
        if (broken)
        {
            bool any = false;
            for (int i = 0; i < shards.Count; i++)
            {
                // Shards are posed on every call after the break; shardRoot is hidden once t
                // passes every shard's start plus its duration.
                shards[i].Pose(t);
                any |= t < shards[i].Data.start + shards[i].Duration;
            }
            if (!any && shardRoot.gameObject.activeSelf) shardRoot.gameObject.SetActive(false);
        }
    }
    void ResetRocket()
    {
        // Returns early when nothing has changed since the last reset, so Update can call this
        // every frame.
        if (rocketTime < 0f && !launched && !broken && flightRoot && !flightRoot.gameObject.activeSelf) return;
        rocketTime = -1f;
        launched = launchPlayed = broken = false;
        if (shelfRocket) shelfRocket.gameObject.SetActive(true);
        if (exitPane) exitPane.gameObject.SetActive(true);
        if (flightRoot) flightRoot.gameObject.SetActive(false);
        if (shardRoot) shardRoot.gameObject.SetActive(false);
        if (glow) glow.intensity = 0f;
        if (launch) launch.Stop();
        if (engine) engine.Stop();
    }
    /// <summary>
    /// Disabling clears the rocket and silences toys; toySounds ends up false, so a later Update
    /// starts the loops again if spells are playing.
    /// </summary>
    void OnDisable() { ResetRocket(); SetToySounds(false); }

    /// <summary>
    /// Property names match the JSON keys, which Newtonsoft maps by name.
    /// </summary>
    sealed class Layout
    {
        public int schema { get; set; }
        public float toy_loop_seconds { get; set; }
        public Overtime overtime { get; set; }
        public string shelf_rocket { get; set; }
        public string[] glass { get; set; }
        public string exit_pane { get; set; }
        public TrackData[] tracks { get; set; }
    }
    sealed class Overtime
    {
        /// <summary>
        /// Seconds after overtime starts when the exit pane breaks and the engine fade-out begins.
        /// </summary>
        public float break_seconds { get; set; }
        /// <summary>
        /// Seconds after overtime starts when flight is hidden; the engine fade divides by end
        /// minus break.
        /// </summary>
        public float end_seconds { get; set; }
    }
    sealed class TrackData
    {
        public string name { get; set; }
        public string model { get; set; }
        public string group { get; set; }
        /// <summary>
        /// Time on the track's clock (toy phase or flight time) at which frame 0 plays.
        /// </summary>
        public float start { get; set; }
        public float fps { get; set; }
        public bool loop { get; set; }
        public float[] data { get; set; }
    }
    sealed class Track
    {
        internal Transform Model;
        internal TrackData Data;
        internal int Count;
        internal Func<float, float> Squash;
        /// <summary>
        /// A looping track includes the wrap back to frame 0, so 5 frames at 10 fps last 0.5 s when
        /// looping and 0.4 s otherwise.
        /// </summary>
        internal float Duration => (Count - (Data.loop ? 0 : 1)) / Data.fps;
        internal void Pose(float time)
        {
            // For example, start 1 s, fps 10 and time 1.25 s give frame 2.5, halfway between
            // frames 2 and 3.
            float frame = (time - Data.start) * Data.fps;
            int from, to;
            if (Data.loop)
            {
                // Repeat keeps the frame within [0, Count) even before start, and the last frame
                // blends toward frame 0.
                frame = Mathf.Repeat(frame, Count);
                from = (int)frame;
                to = (from + 1) % Count;
            }
            else
            {
                // Frame 0 is held before start; past the end, both ends are the last frame and the
                // blend is 0.
                frame = Mathf.Clamp(frame, 0f, Count - 1);
                from = Mathf.Min((int)frame, Count - 1);
                to = Mathf.Min(from + 1, Count - 1);
            }
            float blend = frame - from;
            var values = Data.data;
            int a = from * Stride, b = to * Stride;
            var position = Vector3.Lerp(new Vector3(values[a], values[a + 1], values[a + 2]), new Vector3(values[b], values[b + 1], values[b + 2]), blend);
            // With Squash at 1, a point 2 units above FloorY drops by 0.5; Squash takes the raw
            // input time, not the frame.
            if (Squash != null) position.y -= Squash(time) * 0.25f * (position.y - FloorY);
            Model.localPosition = position;
            // Rotation and scale blend by the same fraction as position.
            Model.localRotation = Quaternion.Slerp(new Quaternion(values[a + 3], values[a + 4], values[a + 5], values[a + 6]), new Quaternion(values[b + 3], values[b + 4], values[b + 5], values[b + 6]), blend);
            Model.localScale = Vector3.Lerp(new Vector3(values[a + 7], values[a + 8], values[a + 9]), new Vector3(values[b + 7], values[b + 8], values[b + 9]), blend);
        }
    }
}
