/*
 * Deserializes the king tower activation JSON and rejects it, always with InvalidDataException,
 * unless the timing, the two rigs, each rig's track hierarchy and every pose pass the checks. Read
 * checks the document first, then each rig's tower and track names, then each track's parent chain
 * and poses through Valid and Finite. A separate policy maps a princess tower index to the king
 * index of its group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Reads and validates the king tower activation animation document.
/// </summary>
internal static class ArenaKingActivationData {
    /// <summary>
    /// A missing required property makes the serializer throw a JsonException, which is rewrapped
    /// so callers only handle InvalidDataException.
    /// </summary>
    internal static Document Read(string json) {
        Document document;
        try {
            using (StringReader text = new StringReader(json)) {
                using (JsonTextReader reader = new JsonTextReader(text)) {
                    // Invariant culture parses numbers the same under any locale, and disabling
                    // type names stops the JSON from choosing which types get created.
                    JsonSerializer serializer = new JsonSerializer {
                        Culture = CultureInfo.InvariantCulture,
                        TypeNameHandling = TypeNameHandling.None
                    };
                    document = serializer.Deserialize<Document>(reader);
                }
            }
        } catch (JsonException e) {
            throw new InvalidDataException("ArenaKingActivation.json could not be read: " + e.Message, e);
        }
        // Deserialize yields null for empty input or a literal null.
        if (document == null) {
            throw new InvalidDataException("ArenaKingActivation.json is empty.");
        }
        if (document.fps != 30 || document.firstFrame != 31f || document.lastFrame != 103f
            || document.sampleStep != 0.25f || document.rigs?.Length != 2) {
            throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                "ArenaKingActivation.json has incompatible timing/rigs: fps={0}, first={1}, last={2}, step={3}, rigs={4}.",
                document.fps, document.firstFrame, document.lastFrame, document.sampleStep, document.rigs?.Length ?? 0));
        }
        // The ordinal set rejects a second rig for the same tower, so the two rigs must be exactly
        // one red and one blue king.
        HashSet<string> towers = new HashSet<string>(StringComparer.Ordinal);
        foreach (Rig rig in document.rigs) {
            if (rig == null || (rig.tower != "RED_03_King" && rig.tower != "BLUE_03_King") || !towers.Add(rig.tower)) {
                throw new InvalidDataException("ArenaKingActivation.json must contain one red and one blue king.");
            }
            if (rig.tracks?.Length != 10 || rig.tracks.Any(t => t == null || string.IsNullOrEmpty(t.name))) {
                throw new InvalidDataException("Arena king activation tracks are incomplete: " + rig.tower);
            }
            // The set size matches the track count only when no name repeats, and the tower's own
            // track must be present as the hierarchy root.
            HashSet<string> names = new HashSet<string>(rig.tracks.Select(t => t.name), StringComparer.Ordinal);
            if (names.Count != rig.tracks.Length || !names.Contains(rig.tower)) {
                throw new InvalidDataException("Arena king activation tracks are duplicated or missing their tower: " + rig.tower);
            }
            // Takes the prefix before the first underscore: RED_03_King gives RED, so the required
            // names become RED_King_Roof_Fixed, RED_King_Hatch_N0 and so on.
            string side = rig.tower.Substring(0, rig.tower.IndexOf('_'));
            if (!names.Contains(side + "_King_Roof_Fixed") || !names.Contains(side + "_King_Hatch_N0")
                || !names.Contains(side + "_King_Hatch_S0") || !names.Contains(side + "_King_Hatch_N1")
                || !names.Contains(side + "_King_Hatch_S1")) {
                throw new InvalidDataException("Arena king fixed roof or sliding doors are missing: " + rig.tower);
            }
            foreach (Track track in rig.tracks) {
                // The root track needs an empty parent, and every other track must name a track in
                // the same rig.
                if (track.name == rig.tower ? track.parent != "" : !names.Contains(track.parent)) {
                    throw new InvalidDataException("Arena king activation parent is invalid: " + track.name);
                }
                // Walks up the parent links to the tower, and a name seen twice means a loop. The
                // null check still matters because tracks reached on the walk may not have had
                // their own parent checked yet.
                HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
                Track node = track;
                while (node.name != rig.tower) {
                    if (!visited.Add(node.name)) {
                        throw new InvalidDataException("Arena king activation parenting cycle: " + track.name);
                    }
                    string parent = node.parent;
                    node = rig.tracks.FirstOrDefault(t => t.name == parent);
                    if (node == null) {
                        throw new InvalidDataException("Arena king activation parent is missing: " + track.name);
                    }
                }
                // 289 matches the frame range at the sample step: (103 - 31) / 0.25 = 288
                // intervals plus the first frame.
                if (!Valid(track.idle) || track.samples?.Length != 289 || track.samples.Any(p => !Valid(p))) {
                    throw new InvalidDataException("Arena king activation poses are incomplete or invalid: " + track.name);
                }
            }
        }
        return document;
    }

    private static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static bool Valid(Pose pose) {
        if (pose == null) {
            return false;
        }
        Vector3 position = pose.position;
        Quaternion rotation = pose.rotation;
        // A NaN or infinite component makes the squared length non-finite, so this also rejects
        // bad rotation values. A usable rotation must land within 0.01 of unit length.
        float length = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        return Finite(position.x) && Finite(position.y) && Finite(position.z)
            && Finite(length) && Math.Abs(length - 1f) < 0.01f;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Document {
        [JsonProperty(Required = Required.Always)]
        public int fps;
        [JsonProperty(Required = Required.Always)]
        public float firstFrame;
        [JsonProperty(Required = Required.Always)]
        public float lastFrame;
        [JsonProperty(Required = Required.Always)]
        public float sampleStep;
        [JsonProperty(Required = Required.Always)]
        public Rig[] rigs;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Rig {
        [JsonProperty(Required = Required.Always)]
        public string tower;
        [JsonProperty(Required = Required.Always)]
        public Track[] tracks;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Track {
        [JsonProperty(Required = Required.Always)]
        public string name;
        [JsonProperty(Required = Required.Always)]
        public string parent;
        [JsonProperty(Required = Required.Always)]
        public Pose idle;
        [JsonProperty(Required = Required.Always)]
        public Pose[] samples;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Pose {
        [JsonProperty(Required = Required.Always)]
        public Vector3 position;
        [JsonProperty(Required = Required.Always)]
        public Quaternion rotation;
    }
}

internal static class ArenaKingActivationPolicy {
    internal static int KingForDestroyedPrincess(int index) {
        // Indices 0 and 3 are the kings themselves, so they and anything outside 0 to 5 give -1.
        // Otherwise integer division picks the group's first index, e.g. 5 / 3 * 3 = 3.
        if (index < 0 || index >= 6 || index % 3 == 0) {
            return -1;
        }
        return index / 3 * 3;
    }
}
