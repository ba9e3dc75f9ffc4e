/*
 * Tracks which scenes run spell simulation, either through an EditorScope registered per scene
 * handle or through the current ArenaSession when MelneRen is selected. Lookups for the mask, the
 * active state and the playing state check the editor scope first and fall back to the session.
 * Disposing a scope unregisters it and disposes its mask. BoulderRange reads the x coordinates of
 * princess-tower vertices from a structure OBJ file once and caches the derived distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Manages spell simulation in editor scenes and matches.</summary>
internal static class ArenaSpellSimulation
{
    /// <summary>
    /// One scope per scene handle; a later EnterEditor for the same scene replaces the earlier
    /// entry.
    /// </summary>
    private static readonly Dictionary<int, EditorScope> editors = new Dictionary<int, EditorScope>();
    private static float? boulderRange;

    /// <summary>Enters editor mode for a scene.</summary>
    internal static EditorScope EnterEditor(Scene scene, Func<bool> running, Vector3 origin, float floor)
    {
        var scope = new EditorScope(scene, running, origin, floor);
        editors[scene.handle] = scope;
        return scope;
    }

    /// <summary>Gets editor scope for a scene.</summary>
    internal static EditorScope Editor(Scene scene)
    {
        return editors.TryGetValue(scene.handle, out EditorScope scope) ? scope : null;
    }

    /// <summary>Gets unit mask for scene.</summary>
    internal static ArenaSpellUnitMask Mask(Scene scene)
    {
        // An editor scope's mask wins; the session mask is used only when no scope or scope mask
        // exists and the session lives in this scene.
        ArenaSpellUnitMask mask = Editor(scene)?.Mask;
        if (mask == null && ArenaSession.Current && ArenaSession.Current.gameObject.scene == scene)
            mask = ArenaSession.Current.SpellUnitMask;
        return mask;
    }

    /// <summary>Checks if scene has active spell simulation.</summary>
    internal static bool Active(Scene scene)
    {
        return (MelneRen.Selected && ArenaSession.Current && ArenaSession.Current.gameObject.scene == scene)
            || Editor(scene) != null;
    }

    /// <summary>Checks if scene spell simulation is playing.</summary>
    internal static bool Playing(Scene scene)
    {
        // A registered editor scope decides alone, even when a session is also present in the
        // scene.
        EditorScope editor = Editor(scene);
        if (editor != null)
            return editor.IsRunning();
        ArenaSession session = ArenaSession.Current;
        return MelneRen.Selected && session && session.gameObject.scene == scene && session.SpellsPlaying;
    }

    /// <summary>Gets current editor floor height.</summary>
    internal static bool TryFloor(out float height)
    {
        height = 0f;
        // Editor floor applies only when MelneRen is not selected.
        if (MelneRen.Selected)
            return false;
        // Returns the floor of the first scope the dictionary enumerates; with several open scenes
        // which one that is is not defined.
        foreach (EditorScope editor in editors.Values)
        {
            height = editor.Floor;
            return true;
        }
        return false;
    }

    internal sealed class EditorScope : IDisposable
    {
        internal readonly Scene Scene;
        internal readonly Func<bool> IsRunning;
        internal Vector3 Origin;
        internal float Floor;
        /// <summary>
        /// Defaults to forward until set.
        /// </summary>
        internal Vector3 Heading = Vector3.forward;
        internal ArenaSpellUnitMask Mask;

        internal EditorScope(Scene scene, Func<bool> running, Vector3 origin, float floor)
        {
            Scene = scene;
            IsRunning = running;
            Origin = origin;
            Floor = floor;
        }

        public void Dispose()
        {
            // Removes the entry only if it is still this scope, so disposing a replaced scope
            // leaves the newer one registered.
            if (editors.TryGetValue(Scene.handle, out EditorScope current) && current == this)
                editors.Remove(Scene.handle);
            Mask?.Dispose();
            Mask = null;
        }
    }

    internal static float BoulderRange
    {
        get
        {
            // The result, including the fallback, is cached for the rest of the run and never
            // recomputed.
            if (boulderRange.HasValue)
                return boulderRange.Value;
            float nearest = float.PositiveInfinity;
            try
            {
                // The OBJ is expected in the parent of the whirlpool asset directory.
                string path = Path.Combine(Path.GetDirectoryName(ArenaWhirlpoolAssets.DirectoryPath), "MelneRen_Structure.obj");
                bool princess = false;
                foreach (string line in File.ReadLines(path))
                {
                    if (line.StartsWith("o ", StringComparison.Ordinal))
                    {
                        // Each "o" line starts a new object, and only vertices of objects whose
                        // name contains "_03_Princess_" are read.
                        princess = line.Contains("_03_Princess_");
                        continue;
                    }
                    if (!princess || !line.StartsWith("v ", StringComparison.Ordinal))
                        continue;
                    // For "v 12.5 0 3", split is 4 and x parses from "12.5"; malformed or empty
                    // fields are skipped.
                    int split = line.IndexOf(' ', 2);
                    if (split <= 2 || !float.TryParse(line.Substring(2, split - 2), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float x))
                        continue;
                    // Keeps the smallest |x|, the princess vertex nearest the centre line.
                    nearest = Mathf.Min(nearest, Mathf.Abs(x));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A missing or unreadable file, or one with no matching vertices, leaves infinity, so
            // a fixed distance is used.
            if (float.IsInfinity(nearest))
                nearest = 13.219199f;
            boulderRange = ArenaBoulderRules.Distance(nearest, 2.97432f, ArenaBoulderAssets.Data.radius);
            return boulderRange.Value;
        }
    }
}
