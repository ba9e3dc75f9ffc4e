/*
 * Runs the ambient life of a swamp arena. Initialize reads pad, water and lamp positions from site
 * lists, creates the chorus, splash and critter audio sources, clones a frog model onto random
 * pads and builds four particle systems. Update then works off unscaled time. It fires each
 * critter sound when its timer is due, asks a random sitting frog to move every twenty seconds,
 * advances every frog's state machine, feeds slime motes at a steady rate and refreshes the lamp
 * halos. Decide plans a whole frog move up front, and Step and Land carry it out, with each
 * finished arc handing off to the next.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

// Life for Haunted Hollow (a swamp).
//   Particles: drifting fireflies, green slime motes rising from the
//   water, flapping butterflies and a soft halo around each lamp.
//   Frogs: up to nine that sit on the lilypads with their throats pumping,
//   each with its own rhythm, and now and then hop, dive in and swim
//   between pads, leap along the way and climb back up.
//   Audio: a distant frog chorus bed, six crickets by the lamps and wind gusts.
internal sealed class ArenaSwampLife : MonoBehaviour
{
    /// <summary>
    /// Bounds in seconds for the random gap between two plays of the same critter emitter; GapMax
    /// also caps the first delay.
    /// </summary>
    const float GapMin = 30;
    const float GapMax = 50;
    const float FrogEvery = 20;   // one hop or swim every ~20 seconds
    /// <summary>
    /// Water heights that Surface picks between: RiverY inside the centre channel, MoatY everywhere
    /// else.
    /// </summary>
    const float RiverY = 12 - 0.879077f;
    const float MoatY = 12 - 0.879077f;

    ArenaLavaEffects fx;
    ParticleSystem fireflies, butterflies, motes, halos;
    ParticleSystem.Particle[] haloParticles;
    /// <summary>
    /// Fractional mote count carried from frame to frame, so emission stays at nine per second at
    /// any frame rate. At 60 fps each frame adds 0.15, so a mote goes out roughly every seventh
    /// frame.
    /// </summary>
    float moteDebt;
    /// <summary>
    /// Unscaled time at which the next frog move is attempted.
    /// </summary>
    float nextFrog;
    /// <summary>
    /// Round-robin counter into splashVoices; it only grows and is always taken modulo the voice
    /// count.
    /// </summary>
    int splashVoice;

    enum State { Sit, Hop, Dive, Swim, Leap, Climb }

    /// <summary>
    /// Per-frog state. T is the holder transform that is moved and scaled each frame. Pad is the
    /// lily the frog sits on, and Target is its destination pad, or -1 while it has none. Start,
    /// Duration and Height describe the current arc from From to To. Path holds a swim's water
    /// waypoints, and Leg indexes the waypoint being headed for.
    /// </summary>
    sealed class Frog
    {
        public Transform T;
        public State State;
        public int Pad, Target;
        public float Start, Next, Duration, Height;
        public float Size, Yaw;
        public Vector3 From, To;
        public readonly List<Vector3> Path = new List<Vector3>();
        public int Leg;
        public bool LeapPlanned;
        public AudioSource Voice;
    }

    /// <summary>
    /// A timed sound emitter. Every emitter made in one AddCritters call shares the same Clips
    /// list, and Next is the unscaled time of its next play.
    /// </summary>
    sealed class Critter
    {
        public List<AudioClip> Clips;
        public AudioSource Voice;
        public float Next, Volume;
    }

    readonly List<Vector3> pads = new List<Vector3>();
    /// <summary>
    /// Positions of non-spurt sites, used only as spawn points for slime motes.
    /// </summary>
    readonly List<Vector3> water = new List<Vector3>();
    readonly List<Frog> frogs = new List<Frog>();
    readonly List<Critter> critters = new List<Critter>();
    readonly List<AudioClip> croaks = new List<AudioClip>();
    readonly List<AudioClip> splashes = new List<AudioClip>();
    readonly List<AudioSource> splashVoices = new List<AudioSource>();
    readonly List<ArenaLavaEffects.Site> lamps = new List<ArenaLavaEffects.Site>();

    internal int FrogCount { get { return frogs.Count; } }
    /// <summary>
    /// Jumps counts landings on a pad (hops and climbs), Swims counts finished swim legs, and Moves
    /// counts moves started by Decide.
    /// </summary>
    internal int Jumps { get; private set; }
    internal int Swims { get; private set; }
    internal int Moves { get; private set; }
    internal AudioSource Chorus { get; private set; }
    /// <summary>
    /// Sums only the fireflies, butterflies and motes; lamp halos are left out.
    /// </summary>
    internal int ParticleCount
    {
        get
        {
            return (fireflies ? fireflies.particleCount : 0)
                + (butterflies ? butterflies.particleCount : 0)
                + (motes ? motes.particleCount : 0);
        }
    }

    internal void Initialize(ArenaLavaEffects effects, string folder,
        List<ArenaLavaEffects.Site> sites,
        List<ArenaLavaEffects.Site> lampSites,
        List<ArenaLavaEffects.Site> padSites,
        Transform frogModel)
    {
        // Pads come from padSites in order, and Frog.Pad and Frog.Target index into that order.
        fx = effects;
        foreach (ArenaLavaEffects.Site pad in padSites)
            pads.Add(pad.Position);
        foreach (ArenaLavaEffects.Site site in sites)
            if (!site.Spurt) water.Add(site.Position);
        lamps.AddRange(lampSites);

        string folderSounds = Path.Combine(folder, "Sounds");
        AudioClip chorus = fx.Sound(folderSounds, "frog_chorus_loop");
        if (chorus)
        {
            Chorus = fx.Voice("Frog chorus");
            Chorus.spatialBlend = 0;
            Chorus.clip = chorus;
            Chorus.loop = true;
            Chorus.volume = 0.11f;
            Chorus.playOnAwake = true;
            // Starts the loop at a random offset within the first 90% of the clip.
            Chorus.time = UnityEngine.Random.Range(0, chorus.length * 0.9f);
            Chorus.Play();
        }
        // Loads splash clips numbered 01 to 03 and skips any that fail to load; with none, Splash
        // shows its visual but plays no sound.
        for (int i = 1; i <= 3; i++)
        {
            AudioClip splash = fx.Sound(folderSounds,
                "frog_splash_" + i.ToString("00"));
            if (splash) splashes.Add(splash);
        }
        // Three splash voices are made even if no clips loaded, so up to three splashes can
        // overlap before the oldest is reused.
        for (int i = 0; i < 3; i++)
        {
            AudioSource voice = fx.Voice("Frog splash voice");
            voice.minDistance = 8;
            splashVoices.Add(voice);
        }

        // Six spatial cricket emitters are placed at lamps and two non-spatial wind emitters are
        // added, each set drawing on up to three clips.
        AddCritters(folderSounds, "cricket_", 3, 6, 0.38f, true);
        AddCritters(folderSounds, "wind_gust_", 3, 2, 0.32f, false);

        // The frogs: hop, dive, swim between pads, leap, climb, croak.
        if (frogModel && pads.Count > 1)
        {
            // The template stays hidden, and each clone is activated on its own.
            frogModel.gameObject.SetActive(false);
            List<int> spots = new List<int>();
            for (int i = 0; i < pads.Count; i++) spots.Add(i);
            int count = Mathf.Min(9, pads.Count / 4);
            for (int i = 0; i < count && spots.Count > 0; i++)
            {
                // Pads are drawn without replacement, so no two frogs start on the same pad.
                int pick = UnityEngine.Random.Range(0, spots.Count);
                int pad = spots[pick];
                spots.RemoveAt(pick);
                GameObject clone = Instantiate(frogModel.gameObject,
                    transform, true);
                clone.name = "Haunted Hollow frog";
                clone.SetActive(true);
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = ShadowCastingMode.Off;
                Frog frog = new Frog {
                    T = clone.transform,
                    Pad = pad, Target = -1,
                    Size = UnityEngine.Random.Range(1.0f, 1.3f),
                    Yaw = UnityEngine.Random.Range(0f, 360f)
                };
                // The clone is reparented under a fresh holder and reset to an identity local
                // transform. The holder is what Place and Step position, rotate and scale, and the
                // model sits at its origin.
                Transform holder = new GameObject("Frog").transform;
                holder.SetParent(transform, false);
                clone.transform.SetParent(holder, false);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                clone.transform.localScale = Vector3.one;
                frog.T = holder;
                frog.Voice = fx.Voice("Frog voice");
                frog.Voice.minDistance = 9;
                Place(frog, pads[pad], frog.Yaw);
                frogs.Add(frog);
            }
        }
        // The first frog move comes five seconds after initialization.
        nextFrog = Time.unscaledTime + 5;
        MakeParticles();
    }

    void AddCritters(string folder, string prefix, int clips, int emitters,
        float volume, bool spatial)
    {
        // Loads clips prefix01 up to the given count; if none load, no emitters are made for that
        // prefix.
        List<AudioClip> list = new List<AudioClip>();
        for (int i = 1; i <= clips; i++)
        {
            AudioClip clip = fx.Sound(folder, prefix + i.ToString("00"));
            if (clip) list.Add(clip);
        }
        if (list.Count == 0) return;
        for (int i = 0; i < emitters; i++)
        {
            AudioSource voice = fx.Voice(prefix + "voice");
            if (spatial)
            {
                // Spreads spatial emitters evenly over the lamps, shifted by a random 0 or 1 and
                // wrapped. With 6 emitters and 10 lamps, emitter 3 lands on lamp 30/6 = 5 or on
                // lamp 6.
                Vector3 p = lamps.Count > 0
                    ? lamps[(i * lamps.Count / emitters
                        + UnityEngine.Random.Range(0, 2)) % lamps.Count].Position
                    : transform.position;
                voice.transform.position = new Vector3(p.x, 12.2f, p.z);
                voice.minDistance = 10;
            }
            else voice.spatialBlend = 0;
            critters.Add(new Critter {
                Clips = list, Voice = voice, Volume = volume,
                Next = Time.unscaledTime + UnityEngine.Random.Range(2, GapMax)
            });
        }
    }

    //
    // Frog behaviour.
    //

    void OnEnable()
    {
        // Any timer that ran out while disabled is pushed into the future, so the critters and
        // frogs do not all fire on the first frame back. Clearing halos makes UpdateHalos emit
        // them afresh.
        float now = Time.unscaledTime;
        foreach (var critter in critters)
            if (critter.Next < now)
                critter.Next = now + UnityEngine.Random.Range(2, GapMax);
        if (nextFrog < now) nextFrog = now + 5;
        if (halos) halos.Clear();
    }

    void Update()
    {
        float now = Time.unscaledTime;
        // The crickets.
        foreach (var critter in critters)
        {
            // Each critter plays at most once per frame, whatever time has passed.
            if (now < critter.Next) continue;
            critter.Voice.clip = critter.Clips[
                UnityEngine.Random.Range(0, critter.Clips.Count)];
            critter.Voice.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            // The volume is scaled by 0.55, so crickets play at 0.209 and wind at 0.176.
            critter.Voice.volume = 0.55f * critter.Volume;
            critter.Voice.Play();
            // After the first play, gaps stay between 30 and 50 seconds.
            critter.Next = now + UnityEngine.Random.Range(GapMin, GapMax);
        }
        // One frog moves about every twenty seconds, of his own free will.
        if (frogs.Count > 0 && now >= nextFrog)
        {
            // The timer resets before any frog is asked, so if no frog can move, the next attempt
            // still waits the full twenty seconds.
            nextFrog = now + FrogEvery;
            // Tries sitting frogs in random order until Decide accepts one; moving frogs are never
            // chosen.
            List<Frog> sitting = frogs.FindAll(f => f.State == State.Sit);
            while (sitting.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, sitting.Count);
                if (Decide(sitting[pick], now)) break;
                sitting.RemoveAt(pick);
            }
        }
        foreach (var frog in frogs)
            Step(frog, now);

        // The green slime motes.
        if (motes && water.Count > 0)
        {
            // Nine motes per second, paid out whole from the accumulated debt.
            moteDebt += Time.unscaledDeltaTime * 9;
            while (moteDebt >= 1)
            {
                moteDebt -= 1;
                // Each mote appears within ±1.2 units in x and z of a random water site, 0.05
                // above it, and drifts upward.
                Vector3 at = water[UnityEngine.Random.Range(0, water.Count)]
                    + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0.05f,
                        UnityEngine.Random.Range(-1.2f, 1.2f));
                motes.Emit(new ParticleSystem.EmitParams {
                    position = at,
                    velocity = new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f),
                        UnityEngine.Random.Range(0.35f, 0.7f),
                        UnityEngine.Random.Range(-0.08f, 0.08f)),
                    startLifetime = UnityEngine.Random.Range(2.6f, 4.2f),
                    startSize = UnityEngine.Random.Range(0.08f, 0.16f),
                    startColor = new Color(0.62f, 1f, 0.35f, 0.9f),
                    applyShapeToPosition = false
                }, 1);
            }
        }
        UpdateHalos(now);
    }

    // Inside the water: the basins along the sides and the narrows between
    // them, but not under the docked islands.
    static bool InWater(Vector3 p)
    {
        // The water is either the centre channel (|x| < 1.6, |z| < 14.9) or a band just inside the
        // outer bounds. For example, (27, y, 5) is in the side basin band, while (10, y, 10) is
        // dry.
        float x = Mathf.Abs(p.x), z = Mathf.Abs(p.z);
        if (x < 1.6f && z < 14.9f) return true;
        if (x >= 28.3f || z >= 18.0f) return false;
        return x > 26.1f || z > 15.3f;
    }

    // The height a swim runs at: the water's surface.
    static float Surface(Vector3 p)
    {
        // Within |x| < 2 and |z| < 15.2 the river height applies; elsewhere the moat height does.
        return (Mathf.Abs(p.x) < 2f && Mathf.Abs(p.z) < 15.2f)
            ? RiverY : MoatY;
    }

    bool Swimmable(Vector3 a, Vector3 b)
    {
        // Tests only the nine interior points at tenths along the segment; the endpoints
        // themselves are never checked.
        for (int i = 1; i < 10; i++)
            if (!InWater(Vector3.Lerp(a, b, i / 10f))) return false;
        return true;
    }

    bool Taken(int pad)
    {
        // A pad counts as taken if any frog sits on it or is heading to it.
        foreach (Frog other in frogs)
            if (other.Pad == pad || other.Target == pad) return true;
        return false;
    }

    void Place(Frog frog, Vector3 at, float yaw)
    {
        frog.T.position = at;
        frog.T.rotation = Quaternion.Euler(0, yaw, 0);
        frog.T.localScale = Vector3.one * frog.Size;
    }

    static float YawOf(Vector3 d)
    {
        // Returns the yaw that turns local +x onto d. Direction (1,0,0) gives 0° and (0,0,1) gives
        // -90°.
        return Mathf.Atan2(-d.z, d.x) * Mathf.Rad2Deg;
    }

    void Step(Frog frog, float now)
    {
        // Progress through the current arc, from 0 to 1. A Duration of 0, as when sitting, gives t
        // = 1.
        float t = frog.Duration > 0
            ? Mathf.Clamp01((now - frog.Start) / frog.Duration) : 1;
        switch (frog.State)
        {
            case State.Sit:
            {
                // Sitting: the throat pumps with the frog's own rhythm.
                Vector3 at = pads[frog.Pad];
                // The throat swells by up to 5%, only while the sine is positive, with a period of
                // about 2.86 s. The pad index offsets the phase, so frogs on different pads pump
                // out of step.
                float pump = 1f + 0.05f *
                    Mathf.Max(0, Mathf.Sin(now * 2.2f + frog.Pad));
                frog.T.position = at;
                frog.T.localScale = new Vector3(
                    frog.Size, frog.Size * pump, frog.Size * (1 + (pump - 1) * 0.6f));
                break;
            }
            case State.Hop:
            case State.Dive:
            case State.Leap:
            case State.Climb:
            {
                // A straight line plus a parabolic lift. 4t(1−t) peaks at 1 when t = 0.5, so
                // Height is the apex above the line; a 0.55 dive rises 0.55 at its midpoint.
                Vector3 pos = Vector3.Lerp(frog.From, frog.To, t)
                    + Vector3.up * (frog.Height * 4f * t * (1f - t));
                frog.T.position = pos;
                // Stretch out in the air, squat when landing, lean along the way.
                float stretch = Mathf.Sin(Mathf.PI * t);
                frog.T.localScale = new Vector3(
                    frog.Size * (1 + 0.3f * stretch),
                    frog.Size * (1 - 0.12f * stretch), frog.Size);
                // The lean tips from +28° at takeoff to −28° at landing, scaled down to 30% for
                // arcs no higher than 0.2.
                frog.T.rotation = Quaternion.Euler(0, frog.Yaw, 0)
                    * Quaternion.Euler(0, 0, (1f - 2f * t) * 28f
                        * (frog.Height > 0.2f ? 1f : 0.3f));
                // Land changes the state, but the new state is first drawn on the next frame.
                if (t >= 1f) Land(frog, now);
                break;
            }
            case State.Swim:
            {
                Vector3 a = frog.From, b = frog.To;
                Vector3 pos = Vector3.Lerp(a, b, t);
                // The frog rides a tenth of its size below the surface and bobs ±0.03.
                pos.y = Surface(pos) - 0.1f * frog.Size
                    + 0.03f * Mathf.Sin(now * 9f);
                frog.T.position = pos;
                // The swim adds a ±6° pitch rock around the travel yaw.
                frog.T.rotation = Quaternion.Euler(0, frog.Yaw, 0)
                    * Quaternion.Euler(Mathf.Sin(now * 7f) * 6f, 0, 0);
                frog.T.localScale = Vector3.one * frog.Size;
                if (t >= 1f) Land(frog, now);
                break;
            }
        }
    }

    // One of them moves: a short hop to a near lily, or a dive and a swim
    // across to another, maybe leaping along the way, climbing back up
    // last of all.
    bool Decide(Frog frog, float now)
    {
        // Candidates are free pads 1.2 to 8.5 units away in plan, within 0.2 in height, whose
        // straight path stays in water. With no candidate the method returns false, so Update
        // tries another frog.
        Vector3 at = pads[frog.Pad];
        List<int> ahead = new List<int>();
        for (int i = 0; i < pads.Count; i++)
        {
            if (i == frog.Pad || Taken(i)) continue;
            float d = Vector3.Distance(Flat(at), Flat(pads[i]));
            if (d > 1.2f && d < 8.5f
                && Mathf.Abs(pads[i].y - at.y) < 0.2f && Swimmable(at, pads[i]))
                ahead.Add(i);
        }
        if (ahead.Count == 0) return false;

        // From here the move is committed: the target is chosen and marked taken through Target.
        Moves++;
        frog.Target = ahead[UnityEngine.Random.Range(0, ahead.Count)];
        Vector3 to = pads[frog.Target];
        Vector3 dir = Flat(to - at).normalized;
        frog.Yaw = YawOf(dir);
        Croak(frog);
        float distance = Vector3.Distance(Flat(at), Flat(to));
        // Moves shorter than 3.4 units become a hop 45% of the time, with duration and height
        // growing with distance. For d = 3 the hop lasts 0.63 s and rises 0.75.
        if (distance < 3.4f && UnityEngine.Random.value < 0.45f)
        {
            Arc(frog, State.Hop, at, to, 0.45f + distance * 0.06f,
                0.45f + distance * 0.1f, now);
            return true;
        }
        // The entry point sits toward the target, at 30% of the distance but no more than 1.3
        // units. At d = 4 that is 1.2, and at d = 6 it is capped at 1.3. The exit mirrors this
        // with a 1.1 cap, and both sit 0.05 below the surface.
        Vector3 entry = at + dir * Mathf.Min(1.3f, distance * 0.3f);
        entry.y = Surface(entry) - 0.05f;
        Vector3 exit = to - dir * Mathf.Min(1.1f, distance * 0.3f);
        exit.y = Surface(exit) - 0.05f;

        frog.Path.Clear();
        frog.Path.Add(entry);
        // The Path is entry, then two waypoints at 35% and 62% when a leap is planned, then exit.
        // A leap needs more than 3.2 units of water and then comes 55% of the time.
        frog.LeapPlanned = Vector3.Distance(entry, exit) > 3.2f
            && UnityEngine.Random.value < 0.55f;
        if (frog.LeapPlanned)
        {
            Vector3 lily = Vector3.Lerp(entry, exit, 0.35f);
            Vector3 other = Vector3.Lerp(entry, exit, 0.62f);
            frog.Path.Add(lily);
            frog.Path.Add(other);
        }
        frog.Path.Add(exit);
        // Leg 0 is the entry point that the dive lands on.
        frog.Leg = 0;
        Arc(frog, State.Dive, at, entry, 0.42f, 0.55f, now);
        return true;
    }

    void Arc(Frog frog, State state, Vector3 from, Vector3 to,
        float duration, float height, float now)
    {
        frog.State = state;
        frog.From = from;
        frog.To = to;
        frog.Start = now;
        frog.Duration = duration;
        frog.Height = height;
    }

    void Land(Frog frog, float now)
    {
        // Chains the legs of a move. Without a leap: Dive lands at Path[0], Leg becomes 1, and the
        // frog swims to the exit; that is the last leg, so it climbs to the target and sits. With
        // a leap, the swim reaches Path[1], the frog leaps to Path[2], swims to Path[3], then
        // climbs.
        switch (frog.State)
        {
            case State.Hop:
            case State.Climb:
                frog.Pad = frog.Target;
                frog.Target = -1;
                frog.State = State.Sit;
                // A zero Duration makes Step treat the sitting frog as finished, with t = 1.
                frog.Duration = 0;
                Jumps++;
                frog.T.rotation = Quaternion.Euler(0, frog.Yaw, 0);
                break;
            case State.Dive:
            case State.Leap:
                Splash(frog.To, frog.State == State.Leap ? 0.45f : 0.4f);
                frog.Leg++;
                Arc(frog, State.Swim, frog.To, frog.Path[frog.Leg], 0, 0, now);
                // Swim speed is 1.35 units per second with a 0.4 s minimum, so a 2.7-unit leg
                // takes 2 s.
                frog.Duration = Mathf.Max(0.4f,
                    Vector3.Distance(frog.From, frog.To) / 1.35f);
                break;
            case State.Swim:
                Swims++;
                // This is the last leg once Leg reaches the exit, the final entry in Path.
                bool last = frog.Leg >= frog.Path.Count - 1;
                Splash(frog.To, 0.35f);
                if (last)
                {
                    Arc(frog, State.Climb, frog.To, pads[frog.Target],
                        0.42f, 0.5f, now);
                    Croak(frog);   // one up on top
                }
                else
                {
                    frog.Leg++;
                    Arc(frog, State.Leap, frog.To, frog.Path[frog.Leg],
                        0.62f, 1.15f, now);
                    Croak(frog);
                }
                break;
        }
    }

    static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0, v.z);
    }

    void Croak(Frog frog)
    {
        // Does nothing unless there is at least one croak clip and the frog has a voice.
        if (croaks.Count == 0 || !frog.Voice) return;
        frog.Voice.transform.position = frog.T.position;
        frog.Voice.clip = croaks[UnityEngine.Random.Range(0, croaks.Count)];
        // Small frogs sound smaller.
        frog.Voice.pitch = (UnityEngine.Random.Range(0.9f, 1.12f))
            / Mathf.Sqrt(frog.Size);
        frog.Voice.volume = 0.35f * 1.1f;
        frog.Voice.Play();
    }

    void Splash(Vector3 at, float size)
    {
        // The visual splash is dropped to the water surface at that x and z, while the sound plays
        // from the given point.
        fx.Splash(new Vector3(at.x, Surface(at), at.z), size);
        if (splashes.Count == 0) return;
        // Reuses the oldest of the pooled voices; the fourth splash takes voice 0 again.
        AudioSource voice = splashVoices[splashVoice++ % splashVoices.Count];
        voice.transform.position = at;
        voice.clip = splashes[UnityEngine.Random.Range(0, splashes.Count)];
        voice.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
        voice.volume = 0.33f;
        voice.Play();
    }

    //
    // The particles.
    //

    ParticleSystem MakeSystem(string name, Texture texture, int max, int queue)
    {
        // The holder stays inactive while configured and is reactivated at the end. The base
        // system emits nothing by itself: rate is 0 and there is no shape, so callers turn on
        // emission or call Emit. World space keeps particles in place, and unscaled time keeps
        // them moving whatever Time.timeScale is.
        GameObject holder = new GameObject(name);
        holder.transform.SetParent(transform, false);
        holder.SetActive(false);
        ParticleSystem system = holder.AddComponent<ParticleSystem>();
        var main = system.main;
        main.loop = true;
        main.playOnAwake = true;
        main.maxParticles = max;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.useUnscaledTime = true;
        main.startSpeed = 0f;
        var emission = system.emission;
        emission.rateOverTime = 0;
        var shape = system.shape;
        shape.enabled = false;
        ParticleSystemRenderer render = holder.GetComponent<ParticleSystemRenderer>();
        render.renderMode = ParticleSystemRenderMode.Billboard;
        render.material = fx.Unlit(name, Color.white, texture, queue);
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        render.sortMode = ParticleSystemSortMode.Distance;
        holder.SetActive(true);
        return system;
    }

    void MakeParticles()
    {
        // One glow texture is shared by the fireflies, the motes and the halos.
        Texture2D dot = fx.Own(SoftDot());
        // Fireflies over the whole water.
        fireflies = MakeSystem("Fireflies", dot, 160, 3002);
        var fMain = fireflies.main;
        fMain.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
        fMain.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.3f);
        fMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.93f, 0.45f), new Color(0.85f, 1f, 0.45f));
        var fEmission = fireflies.emission;
        // At 15 per second with 7 to 11 s lifetimes, about 135 fireflies live at once, under the
        // cap of 160.
        fEmission.rateOverTime = 15;
        var fShape = fireflies.shape;
        fShape.enabled = true;
        fShape.shapeType = ParticleSystemShapeType.Box;
        fShape.scale = new Vector3(96, 3, 70);
        fireflies.transform.position = new Vector3(0, 13.8f, 0);
        var fNoise = fireflies.noise;
        fNoise.enabled = true;
        fNoise.strength = 0.9f;
        fNoise.frequency = 0.22f;
        fNoise.scrollSpeed = 0.25f;
        fNoise.damping = true;
        var fColor = fireflies.colorOverLifetime;
        fColor.enabled = true;
        fColor.color = Twinkle();

        // Butterflies: a small flag texture of two wings, flapping.
        Texture2D wings = fx.Own(ButterflySheet());
        butterflies = MakeSystem("Butterflies", wings, 30, 3001);
        var bMain = butterflies.main;
        bMain.startLifetime = new ParticleSystem.MinMaxCurve(9f, 13f);
        bMain.startSize = new ParticleSystem.MinMaxCurve(0.42f, 0.58f);
        bMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.88f, 0.3f), new Color(1f, 0.97f, 0.55f));
        bMain.startRotation = new ParticleSystem.MinMaxCurve(
            0, Mathf.PI * 2f);
        var bEmission = butterflies.emission;
        // At 2.6 per second living about 11 s, roughly 29 butterflies are alive, close to the cap
        // of 30.
        bEmission.rateOverTime = 2.6f;
        var bShape = butterflies.shape;
        bShape.enabled = true;
        bShape.shapeType = ParticleSystemShapeType.Box;
        bShape.scale = new Vector3(92, 1.6f, 66);
        butterflies.transform.position = new Vector3(0, 13.2f, 0);
        var bNoise = butterflies.noise;
        bNoise.enabled = true;
        bNoise.strength = 1.4f;
        bNoise.frequency = 0.32f;
        bNoise.scrollSpeed = 0.3f;
        bNoise.damping = true;
        var bAnim = butterflies.textureSheetAnimation;
        bAnim.enabled = true;
        bAnim.numTilesX = 2;   // wings up, wings down
        bAnim.numTilesY = 1;
        bAnim.animation = ParticleSystemAnimationType.WholeSheet;
        // 70 sheet cycles over an 11 s life give about six wingbeats per second.
        bAnim.cycleCount = 70;
        var bColor = butterflies.colorOverLifetime;
        bColor.enabled = true;
        bColor.color = Fade();

        // Green slime motes rising from the water (fed above in Update).
        motes = MakeSystem("Slime motes", dot, 140, 3003);
        var sColor = motes.colorOverLifetime;
        sColor.enabled = true;
        sColor.color = Fade();
        var sSize = motes.sizeOverLifetime;
        sSize.enabled = true;
        sSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0, 1, 1, 0.2f));

        // A soft light around each lamp.
        halos = MakeSystem("Lamp halos", dot, 64, 2990);
        // Give them a forever lifetime and keep them still ourselves
        // (no shape, no noise).
        var hMain = halos.main;
        // Emitted halos carry their own lifetime in UpdateHalos, so they never expire during play.
        hMain.startLifetime = 100000;
        var hNoise = halos.noise;
        hNoise.enabled = false;
    }

    void UpdateHalos(float now)
    {
        // Emits one halo per lamp only when the system is empty, on the first call or after
        // OnEnable clears it, and sizes the read-back buffer to the lamp count.
        if (!halos || lamps.Count == 0) return;
        if (halos.particleCount == 0)
        {
            foreach (ArenaLavaEffects.Site lamp in lamps)
                halos.Emit(new ParticleSystem.EmitParams {
                    position = lamp.Position, velocity = Vector3.zero,
                    startLifetime = 100000,
                    startSize = lamp.Spurt ? 2.6f : 2.1f,
                    startColor = lamp.Spurt
                        ? new Color(0.55f, 1f, 0.35f, 0.42f)
                        : new Color(1f, 0.78f, 0.42f, 0.5f),
                    applyShapeToPosition = false
                }, 1);
            haloParticles = new ParticleSystem.Particle[lamps.Count];
        }
        // Particle i is matched to lamp i by emission order; each frame the sizes are rewritten
        // and pushed back.
        int n = halos.GetParticles(haloParticles);
        for (int i = 0; i < n; i++)
        {
            // Two sines give each halo its own flicker, ranging from 0.89 to 1.11 of its base
            // size.
            float flicker = 1 + 0.07f * Mathf.Sin(now * 7.3f + i * 1.7f)
                + 0.04f * Mathf.Sin(now * 13.1f + i);
            bool spurt = i < lamps.Count && lamps[i].Spurt;
            haloParticles[i].startSize = (spurt ? 2.6f : 2.1f) * flicker;
        }
        halos.SetParticles(haloParticles, n);
    }

    // White with a sharp flicker at the start of life and two at the end.
    internal static Gradient Twinkle()
    {
        // Alpha rises to 1 by 12% of life, dips to 0.25, recovers, dips to 0.35, recovers at 76%
        // and falls to 0 at the end.
        Gradient g = new Gradient();
        g.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0),
                new GradientColorKey(Color.white, 1) },
            new GradientAlphaKey[] { new GradientAlphaKey(0, 0),
                new GradientAlphaKey(1, 0.12f),
                new GradientAlphaKey(0.25f, 0.28f),
                new GradientAlphaKey(1, 0.42f),
                new GradientAlphaKey(0.35f, 0.6f),
                new GradientAlphaKey(1, 0.76f),
                new GradientAlphaKey(0, 1) });
        return g;
    }

    internal static Gradient Fade()
    {
        // Fades in over the first 15% of life and out over the last 25%.
        Gradient g = new Gradient();
        g.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0),
                new GradientColorKey(Color.white, 1) },
            new GradientAlphaKey[] { new GradientAlphaKey(0, 0),
                new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(1, 0.75f),
                new GradientAlphaKey(0, 1) });
        return g;
    }

    internal static Texture2D SoftDot()
    {
        const int size = 64;
        Texture2D texture = new Texture2D(size, size,
            TextureFormat.RGBA32, false);
        texture.name = "Soft glow";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped to −1..1, so r is the distance from the middle of the
                // texture.
                float fx = (x + 0.5f) / size * 2f - 1f;
                float fy = (y + 0.5f) / size * 2f - 1f;
                float r = Mathf.Sqrt(fx * fx + fy * fy);
                // A warm body with a bright white core.
                float a = Mathf.Clamp01(1f - r);
                // The falloff is (1−r)² × (0.55 + 0.45(1−r)) plus a core boost inside r = 0.18. At
                // the centre that is about 1.35, clamped to 1; at r = 0.5 it is 0.19; at r ≥ 1,
                // corners included, it is 0.
                a = a * a * (0.55f + 0.45f * a)
                    + (r < 0.18f ? 0.35f * (1f - r / 0.18f) : 0);
                pixels[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(a));
            }
        }
        texture.SetPixels(pixels);
        // Apply(false, true) builds no mipmaps and makes the texture no longer readable from
        // script.
        texture.Apply(false, true);
        return texture;
    }

    // Two wings, two frames side by side: a dark body and a gold-edged
    // pair of lobes, flapping up and down.
    internal static Texture2D ButterflySheet()
    {
        // Builds a 128×64 sheet with frame 0 on the left and frame 1 on the right, matching the
        // two tiles the butterfly animation reads.
        const int cell = 64;
        Texture2D texture = new Texture2D(cell * 2, cell,
            TextureFormat.RGBA32, false);
        texture.name = "Butterfly";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color[] pixels = new Color[cell * 2 * cell];
        for (int frame = 0; frame < 2; frame++)
        {
            for (int y = 0; y < cell; y++)
            {
                for (int x = 0; x < cell; x++)
                {
                    float fx = (x + 0.5f) / cell * 2f - 1f;
                    float fy = (y + 0.5f) / cell * 2f - 1f;
                    float spread = frame == 0 ? 1f : 0.32f;   // wings up or down
                    float body = 0;
                    // The butterfly: a tall, slim body under two wings,
                    // shading to gold towards their edges, narrowing
                    // when they come down.
                    if (Mathf.Abs(fx) < 0.06f && Mathf.Abs(fy) < 0.55f)
                        body = 1;
                    // Dividing by spread squeezes the wings. In frame 1 a wing pixel appears at
                    // about a third of its frame-0 distance from the centre line.
                    float wx = Mathf.Abs(fx) / spread;
                    float wings = Ellipse(wx - 0.42f, fy - 0.2f, 0.42f, 0.36f);
                    float tip = Ellipse(wx - 0.30f, fy + 0.30f, 0.28f, 0.26f);
                    // The wing alpha is the larger of the main and the tip ellipse.
                    float a = Mathf.Max(wings, tip);
                    Color color = Color.white;
                    // Body pixels win over wing pixels. For wings, gold = (1−a)×4, clamped: a ≥
                    // 0.75 stays white, and a = 0.5 reaches the full 70% blend toward brown-gold.
                    if (a > 0 && body == 0)
                    {
                        body = a;
                        float gold = Mathf.Clamp01((1f - a) * 4f);
                        color = Color.Lerp(Color.white,
                            new Color(0.55f, 0.38f, 0.08f), gold * 0.7f);
                    }
                    else if (body > 0)
                    {
                        color = new Color(0.25f, 0.18f, 0.08f);
                    }
                    // The row stride is the full sheet width, and frame picks the left or right
                    // half.
                    pixels[y * (cell * 2) + frame * cell + x] =
                        new Color(color.r, color.g, color.b, body);
                }
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return texture;
    }

    static float Ellipse(float x, float y, float rx, float ry)
    {
        // d < 1 is inside the ellipse. Alpha is (1−d)×3, clamped, so it is solid once d ≤ 2/3 and
        // fades over the outer third; d = 0.9 gives 0.3.
        float d = (x * x) / (rx * rx) + (y * y) / (ry * ry);
        return d < 1f ? Mathf.Clamp01((1f - d) * 3f) : 0;
    }
}
