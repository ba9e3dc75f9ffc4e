/*
 * Parses the tower destruction animation JSON and returns it only after checking it level by
 * level: timing, rigs, sources, stages, pieces and pose samples. The first problem found throws
 * InvalidDataException. One shared name set makes source names, mesh names and piece names unique
 * across the whole document, not just within their parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

// The tower destruction animation: six tower rigs, each with its damage
// sources, two fracture stages per source and sampled poses per piece.
internal static class ArenaTowerDamageData
{
    internal static Document Read(string json)
    {
        // TypeNameHandling.None keeps the JSON from choosing which types are created.
        Document document = JsonConvert.DeserializeObject<Document>(json,
            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None });
        // It requires exactly 30 fps, 1.8 seconds and six rigs.
        if (document == null || document.fps != 30 ||
            Math.Abs(document.duration - 1.8f) > 0.0001 || document.rigs?.Length != 6)
        {
            throw new InvalidDataException("Arena tower damage timing or six tower rigs are missing.");
        }

        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> towers = new HashSet<string>(StringComparer.Ordinal);
        foreach (Rig rig in document.rigs)
        {
            // Each tower name must be unique and one of RED/BLUE ×
            // King/Princess_North/Princess_South. A King has 3 sources and a princess has 1, and
            // one of the sources must share the tower's name.
            if (rig == null || string.IsNullOrEmpty(rig.tower) || !towers.Add(rig.tower) ||
                !new[] { "RED", "BLUE" }.Any(side =>
                    new[] { "King", "Princess_North", "Princess_South" }.Any(kind =>
                        rig.tower == side + "_03_" + kind)) ||
                rig.sources == null ||
                rig.sources.Length != (rig.tower.EndsWith("_King") ? 3 : 1) ||
                !rig.sources.Any(s => s != null && s.name == rig.tower))
            {
                throw new InvalidDataException("Invalid tower damage rig.");
            }

            foreach (Source source in rig.sources)
            {
                if (source == null || string.IsNullOrEmpty(source.name) || !names.Add(source.name) ||
                    source.stages?.Length != 2)
                {
                    throw new InvalidDataException("Invalid tower damage source/stages.");
                }

                foreach (Stage stage in source.stages)
                {
                    if (stage == null || string.IsNullOrEmpty(stage.mesh) || !names.Add(stage.mesh) ||
                        stage.pieces == null)
                    {
                        throw new InvalidDataException("Missing tower fracture mesh.");
                    }

                    foreach (Piece piece in stage.pieces)
                    {
                        // 55 samples equals 30 fps × 1.8 s + 1, a frame at each end. Every sample
                        // must have a finite position and a near-unit rotation.
                        if (piece == null || string.IsNullOrEmpty(piece.name) || !names.Add(piece.name) ||
                            piece.samples?.Length != 55 || piece.samples.Any(p => !Valid(p)))
                        {
                            throw new InvalidDataException("Missing or invalid tower fracture animation.");
                        }

                        // The first sample must be at zero offset with rotation w near 1, so each
                        // fragment starts where the intact mesh has it.
                        Pose first = piece.samples[0];
                        float offset = Math.Abs(first.position.x) + Math.Abs(first.position.y) +
                            Math.Abs(first.position.z);
                        if (offset > 0.001 || Math.Abs(first.rotation.w - 1f) > 0.001)
                        {
                            throw new InvalidDataException(
                                "Tower fragments must begin at their unbroken positions.");
                        }
                    }
                }
            }
        }

        return document;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The quaternion's squared length must be finite and within 0.01 of 1.
    /// </summary>
    private static bool Valid(Pose pose)
    {
        if (pose == null)
            return false;
        Vector3 position = pose.position;
        Quaternion rotation = pose.rotation;
        float lengthSquared = rotation.x * rotation.x + rotation.y * rotation.y +
            rotation.z * rotation.z + rotation.w * rotation.w;
        return Finite(position.x) && Finite(position.y) && Finite(position.z) &&
            Finite(lengthSquared) && Math.Abs(lengthSquared - 1f) < 0.01;
    }

    internal sealed class Document
    {
        public int fps;
        public float duration;
        public Rig[] rigs;
    }

    internal sealed class Rig
    {
        public string tower;
        public Source[] sources;
    }

    internal sealed class Source
    {
        public string name;
        public Stage[] stages;
    }

    internal sealed class Stage
    {
        public string mesh;
        public Piece[] pieces;
    }

    internal sealed class Piece
    {
        public string name;
        public bool stays;
        public Pose[] samples;
    }

    internal sealed class Pose
    {
        public Vector3 position;
        public Quaternion rotation;
    }
}
