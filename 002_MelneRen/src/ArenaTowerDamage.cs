/*
 * Shows a tower's damage state by swapping its original renderers for imported damaged-stage
 * meshes and animating break pieces. Load reads the JSON rigs and the OBJ assets, then attaches
 * one component to each rig's tower node with its source, stage and piece tables. Bind reparents
 * the imported meshes and pieces under their source nodes. Update feeds health into the clock.
 * Apply then shows exactly the renderers for the clock's stage and poses each visible piece from
 * its sampled frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Dummiesman;

internal sealed class ArenaTowerDamage : MonoBehaviour
{
    /// <summary>
    /// A break fragment, with its pose samples, its moved transform and its renderers.
    /// </summary>
    private sealed class Piece
    {
        internal ArenaTowerDamageData.Piece Data;
        internal Transform Node;
        internal Renderer[] Renderers;
    }

    /// <summary>
    /// One damage stage of a source: its replacement meshes and the fragments that fly off when the
    /// stage begins.
    /// </summary>
    private sealed class Stage
    {
        internal Renderer[] Renderers;
        internal Piece[] Pieces;
    }

    /// <summary>
    /// A native tower part, its original renderers and its ordered damage stages, where stage n is
    /// index n-1.
    /// </summary>
    private sealed class Source
    {
        internal Transform Node;
        internal Renderer[] Original;
        internal Stage[] Stages;
    }

    private Source[] sources;
    private ArenaTower owner;
    private ArenaKingActivation activation;
    private readonly ArenaTowerDamageClock clock = new ArenaTowerDamageClock();
    /// <summary>
    /// Setting this to -1, which matches no stage, forces the next Update to call Apply.
    /// </summary>
    private int applied = -1;
    private bool wasPlaying;

    internal static void Load(GameObject arena, string directory)
    {
        string json = File.ReadAllText(
            Path.Combine(directory, "ArenaTowerDamage.json"));
        ArenaTowerDamageData.Document document =
            ArenaTowerDamageData.Read(json);
        // Capture native sources before importing the damage assets.
        Dictionary<int, Transform> originals =
            arena.GetComponentsInChildren<Transform>(true)
                .ToDictionary(t => t.GetInstanceID());
        GameObject imported = new OBJLoader().Load(
            Path.Combine(directory, "MelneRen_TowerDamage.obj"));
        imported.name = "Arena tower damage assets";
        imported.transform.SetParent(arena.transform, false);
        // The imported assets are parented to the arena 12 units up and all their renderers are
        // disabled, so nothing shows until Apply enables a stage.
        imported.transform.localPosition = new Vector3(0f, 12f, 0f);
        foreach (Renderer r in imported.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }
        Transform[] all = imported.GetComponentsInChildren<Transform>(true);

        // Original searches only transforms captured before the import, so an imported part with
        // the same name never matches. Both lookups take the first match by name and throw
        // InvalidDataException when there is none.
        Transform Original(string name) =>
            originals.Values.FirstOrDefault(
                t => t.name == name) ??
                throw new InvalidDataException(
                    "Tower damage source missing: " + name);
        Transform Imported(string name) =>
            System.Linq.Enumerable.FirstOrDefault(
                all, t => t.name == name) ??
                throw new InvalidDataException(
                    "Tower damage part missing: " + name);
        Source Read(ArenaTowerDamageData.Source s) => new Source
        {
            Node = Original(s.name),
            Original = Original(s.name).GetComponents<Renderer>(),
            Stages = s.stages.Select(stage => new Stage
            {
                Renderers = Imported(stage.mesh)
                    .GetComponentsInChildren<Renderer>(true),
                Pieces = stage.pieces.Select(p => new Piece
                {
                    Data = p,
                    Node = Imported(p.name),
                    Renderers = Imported(p.name)
                        .GetComponentsInChildren<Renderer>(true)
                }).ToArray()
            }).ToArray()
        };
        foreach (ArenaTowerDamageData.Rig rig in document.rigs)
        {
            // Activation comes from the same tower object and may be null, in which case the clock
            // is never blocked.
            ArenaTowerDamage behavior = Original(rig.tower)
                .gameObject.AddComponent<ArenaTowerDamage>();
            behavior.activation = behavior.GetComponent<
                ArenaKingActivation>();
            behavior.sources = rig.sources.Select(Read).ToArray();
        }
    }

    /// <summary>
    /// Meshes and pieces are moved under their source with an identity local pose. Because Apply
    /// follows a clock reset, binding always shows the undamaged originals.
    /// </summary>
    internal void Bind(ArenaTower tower)
    {
        owner = tower;
        clock.Reset();
        applied = -1;
        wasPlaying = false;
        foreach (Source source in sources)
        {
            foreach (Stage stage in source.Stages)
            {
                foreach (Renderer renderer in stage.Renderers)
                {
                    renderer.transform.SetParent(source.Node, false);
                    renderer.transform.localPosition = Vector3.zero;
                    renderer.transform.localRotation = Quaternion.identity;
                }
                foreach (Piece piece in stage.Pieces)
                {
                    piece.Node.SetParent(source.Node, false);
                    piece.Node.localPosition = Vector3.zero;
                    piece.Node.localRotation = Quaternion.identity;
                }
            }
        }
        Apply();
    }

    internal void Unbind(ArenaTower tower)
    {
        // An unbind from a different tower is ignored, so it cannot clear another tower's binding.
        if (owner != tower)
        {
            return;
        }
        owner = null;
        clock.Reset();
        applied = -1;
        wasPlaying = false;
        Apply();
    }

    private void Update()
    {
        if (!owner || !owner.Ready)
        {
            return;
        }
        // On death every piece is hidden, including those that stay, and playback stops; the stage
        // meshes keep their last visibility.
        if (owner.Destroyed || owner.Health <= 0f)
        {
            HidePieces();
            clock.Advance(0f, false, dead: true);
            return;
        }
        clock.Observe(owner.Health, owner.Maximum);
        ArenaSession session = ArenaSession.Current;
        // While the session's match combat is locked, the clock runs on the session's resolution
        // delta instead of frame time.
        float delta = session && owner.gameObject.scene == session.gameObject.scene &&
            session.MatchCombatLocked ?
            session.MatchResolutionDelta : Time.deltaTime;
        clock.Advance(delta, activation && activation.Deploying, false);
        // Apply runs when the stage changes, on every playing frame, and on the first frame after
        // playback ends, which settles pieces into their landed pose.
        if (applied != clock.Stage || wasPlaying || clock.Playing)
        {
            Apply();
        }
    }

    private static void Show(Renderer[] renderers, bool visible)
    {
        foreach (Renderer renderer in renderers)
        {
            if (renderer)
            {
                renderer.enabled = visible;
            }
        }
    }

    private void HidePieces()
    {
        foreach (Source source in sources)
        {
            foreach (Stage stage in source.Stages)
            {
                foreach (Piece piece in stage.Pieces)
                {
                    Show(piece.Renderers, false);
                }
            }
        }
    }

    private void Apply()
    {
        foreach (Source source in sources)
        {
            Show(source.Original, clock.Stage == 0);
            for (int index = 0; index < source.Stages.Length; index++)
            {
                Stage stage = source.Stages[index];
                Show(stage.Renderers, clock.Stage == index + 1);
                foreach (Piece piece in stage.Pieces)
                {
                    // A piece is drawn while its stage plays, and afterwards only if it stays.
                    // Pieces that do not stay disappear once their playback ends.
                    bool flying = clock.Stage == index + 1 &&
                        clock.Playing;
                    bool landed = clock.Stage >= index + 1 &&
                        piece.Data.stays;
                    Show(piece.Renderers, flying || landed);
                    if (flying || landed)
                    {
                        // Samples are played at 30 per second over 1.8 s, so frames run from 0 to
                        // 54 and samples needs 55 entries. At Elapsed 0.51, the frame is 15.3,
                        // which blends samples 15 and 16 by 0.3. Landed pieces hold sample 54.
                        float frame = flying ?
                            clock.Elapsed * 30f : 54f;
                        int a = Mathf.Clamp(
                            Mathf.FloorToInt(frame), 0, 54);
                        int b = Mathf.Min(a + 1, 54);
                        ArenaTowerDamageData.Pose p =
                            piece.Data.samples[a];
                        ArenaTowerDamageData.Pose q =
                            piece.Data.samples[b];
                        piece.Node.localPosition = Vector3.Lerp(
                            p.position, q.position, frame - a);
                        piece.Node.localRotation = Quaternion.Slerp(
                            p.rotation, q.rotation, frame - a);
                    }
                }
            }
        }
        applied = clock.Stage;
        wasPlaying = clock.Playing;
    }

    /// <summary>
    /// Both checks match only on the renderer's name.
    /// </summary>
    internal static bool IsDamageRenderer(Renderer r)
    {
        return r && r.name.Contains("_Damage");
    }
    internal static bool IsFragment(Renderer r)
    {
        return r && r.name.Contains("_Break");
    }
}
