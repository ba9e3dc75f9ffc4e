/*
 * Hides the UI of mods from the "UCU" and "ToyBox" assemblies, plus two native panels, and later
 * puts it back. Hide rescans root canvases at most once per second of unscaled time. A canvas
 * holding nothing but hidden-mod, UnityEngine and TextMeshPro behaviours is disabled whole.
 * Otherwise only its children that hold hidden-mod code, and on "ConsoleGameUI" the listed panels,
 * are faded through a CanvasGroup. Every Hide call reapplies this to what was found so far, and
 * Restore undoes it, then clears all state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal sealed class ArenaForeignOverlays
{
    private readonly List<Canvas> canvases = new();
    private readonly List<CanvasGroup> groups = new();
    /// <summary>
    /// Original alpha, raycast and interactable values, recorded the first time a group is tracked
    /// so Restore can return them.
    /// </summary>
    private readonly Dictionary<CanvasGroup, (float Alpha, bool Raycasts, bool Interactable)> before = new();
    private float nextScan;
    private static readonly HashSet<string> Hidden = new() { "UCU", "ToyBox" };
    private static readonly string[] NativePanels =
    {
        "TitleSafe/TitleSafeScale/AdditionalSettingsUIPanel",
        "TitleSafe/TitleSafeScale/SceneDescription"
    };

    private void Track(Transform target)
    {
        var group = target.GetComponent<CanvasGroup>();
        // A group added here stays on the object after Restore, set back to its recorded default
        // values.
        if (!group)
            group = target.gameObject.AddComponent<CanvasGroup>();
        // Recording only on first sight matters: on a later rescan the group is already faded, and
        // recording then would save alpha 0 as the original.
        if (!groups.Contains(group))
        {
            groups.Add(group);
            before[group] = (group.alpha, group.blocksRaycasts, group.interactable);
        }
    }

    private static bool Foreign(GameObject root)
    {
        // Identify the declaring assembly so a hidden mod's shared widgets do not leak through.
        return root.GetComponentsInChildren<MonoBehaviour>(true).Any(m =>
            m && Hidden.Contains(m!.GetType().Assembly.GetName().Name));
    }

    internal void Hide()
    {
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 1f;
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                // Canvases already disabled by an earlier scan, and the arena's own "Arena…"
                // canvases, are skipped.
                if (!canvas || !canvas!.isRootCanvas || canvases.Contains(canvas) ||
                    canvas!.name.StartsWith("Arena"))
                    continue;
                // All is true for a canvas with no behaviours, but Foreign is then false, so such
                // a canvas falls to the per-child branch.
                bool neutral = canvas!.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m).All(m =>
                {
                    string name = m!.GetType().Assembly.GetName().Name;
                    return Hidden.Contains(name) || name.StartsWith("UnityEngine") || name == "Unity.TextMeshPro";
                });
                // Whole canvases are disabled only when they contain no behaviour from another
                // game or mod assembly. Mixed canvases lose only their foreign children.
                if (neutral && Foreign(canvas!.gameObject))
                    canvases.Add(canvas!);
                else
                {
                    foreach (Transform child in canvas!.transform)
                        if (Foreign(child.gameObject))
                            Track(child);
                    if (canvas!.name == "ConsoleGameUI")
                        foreach (string path in NativePanels)
                        {
                            var panel = canvas!.transform.Find(path);
                            if (panel) Track(panel);
                        }
                }
            }
        }
        foreach (var canvas in canvases)
            if (canvas && canvas!.enabled) canvas!.enabled = false;
        foreach (var group in groups)
            if (group && group!.alpha != 0f)
            { group!.alpha = 0f; group!.blocksRaycasts = false; group!.interactable = false; }
    }

    internal void Restore()
    {
        foreach (var canvas in canvases)
            if (canvas) canvas!.enabled = true;
        foreach (var group in groups)
            if (group && before.TryGetValue(group!, out var value))
            { group!.alpha = value.Alpha; group!.blocksRaycasts = value.Raycasts; group!.interactable = value.Interactable; }
        // Resetting nextScan to 0 makes the next Hide scan at once instead of waiting out the
        // one-second interval.
        canvases.Clear(); groups.Clear(); before.Clear(); nextScan = 0f;
    }
}
