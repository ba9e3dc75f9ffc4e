/*
 * Adds a panel of step buttons to the unit creator's UI when it starts, with a plus and a minus
 * button for each flee-distance parameter. Each click takes the editor's effective settings, moves
 * one parameter by the step and stores a clone as the editor's saved settings, so the next click
 * builds on that result.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The creator's Flee Distance panel: a step button each way per parameter. An edit starts from
    /// the editor's effective settings, so the first change turns the defaults into saved settings.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorUIManager), "Start")]
    internal static class FleeDistanceEditorPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorUIManager __instance)
        {
            UnitEditorManager manager = Object.FindObjectOfType<UnitEditorManager>();
            // Checking for an existing child with this name stops a second Start from adding a
            // duplicate panel. With no editor manager in the scene there is nothing to edit, so no
            // panel is built.
            if (manager == null || __instance.transform.Find("Flee Distance") != null) return;
            var panel = new GameObject("Flee Distance", typeof(RectTransform));
            panel.transform.SetParent(__instance.transform, false);
            for (int i = 0; i < FleeDistanceParameters.All.Length; i++)
            {
                FleeDistanceParameter parameter = FleeDistanceParameters.All[i];
                // Copying the loop index into a local gives each lambda its own parameter index;
                // capturing i directly would leave every button using the final loop value.
                int field = i;
                // Parameters whose range spans 10 or more move in whole steps. For example, a
                // range of 0 to 50 steps by 1, while a range of 0 to 2 steps by 0.1.
                float step = parameter.Max - parameter.Min >= 10f ? 1f : .1f;
                Button(panel.transform, parameter.Name + " +", () => Step(manager, field, step));
                Button(panel.transform, parameter.Name + " -", () => Step(manager, field, -step));
            }
        }

        private static void Step(UnitEditorManager manager, int field, float step)
        {
            // The editor entry comes from FleeDistanceData for this manager, so every button in
            // the panel edits the same settings.
            FleeDistanceEditorData data = FleeDistanceData.ForEditor(manager);
            FleeDistanceSettings settings = data.Effective;
            settings.Write(field, settings.Read(field) + step);
            data.Settings = settings.Clone();
        }

        internal static void Button(Transform parent, string label, UnityAction click)
        {
            var button = new GameObject(label, typeof(RectTransform)).AddComponent<Button>();
            button.transform.SetParent(parent, false);
            button.onClick.AddListener(click);
            button.gameObject.AddComponent<TextMeshProUGUI>().text = label;
        }
    }
}
