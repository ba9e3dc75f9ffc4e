using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The creator's panels for the settings it has no page of its own for: the hands' weapons, body
    /// colours, the formation and the behaviour profiles, each a named button per step or choice.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorUIManager), "Start")]
    internal static class UnitSettingsEditorPanels
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorUIManager __instance)
        {
            UnitEditorManager manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            if (manager == null || __instance.transform.Find("Body Colours") != null) return;
            UnitWeaponEditorPanel.Build(Panel(__instance, "Weapon Settings"), manager);
            UnitBaseColorEditorPanel.Build(Panel(__instance, "Body Colours"), manager);
            UnitFormationEditorPanel.Build(Panel(__instance, "Formation"), manager);
            UnitBehaviourEditorPanel.Build(Panel(__instance, "Behaviour"), manager);
        }

        private static Transform Panel(UnitEditorUIManager ui, string name)
        {
            Transform panel = new GameObject(name, typeof(RectTransform)).transform;
            panel.SetParent(ui.transform, false);
            return panel;
        }
    }

    /// <summary>
    /// The creator's body colour panel: per colour region of the bodies and per colour of the
    /// creator's palette, a button for the red team's colour and one for the blue team's. A red pick
    /// alone paints both teams; a blue pick turns on team colours for the region.
    /// </summary>
    internal static class UnitBaseColorEditorPanel
    {
        internal static void Build(Transform panel, UnitEditorManager manager)
        {
            ColorPaletteEntry[] palette = DM.ContentDatabase.Instance().GetUnitEditorColorPalette().Colors;
            // A region is offered by name; a click paints the region of that name on the body shown.
            foreach (string region in manager.UnitBases.SelectMany(body => UnitBaseColorCatalog.For(body?.UnitBaseBlueprint?.UnitBase)).Select(region => region.Name).Distinct())
                for (int i = 0; i < palette.Length; i++)
                {
                    if (palette[i]?.m_material == null) continue;
                    int color = UnitBaseColorCatalog.Pack(palette[i].m_material.color);
                    FleeDistanceEditorPanel.Button(panel, "Colour " + region + " " + i, () => Paint(manager, region, color, false));
                    FleeDistanceEditorPanel.Button(panel, "Blue colour " + region + " " + i, () => Paint(manager, region, color, true));
                }
        }

        private static void Paint(UnitEditorManager manager, string name, int color, bool blue)
        {
            GameObject body = UnitRiderRuntime.Body(manager)?.UnitBase;
            UnitBaseColorCatalog.Region region = UnitBaseColorCatalog.For(body).FirstOrDefault(current => current.Name == name);
            if (region == null) return;
            UnitBaseSettings settings = UnitBaseData.ForEditor(manager);
            DatabaseID id = UnitRiderCatalog.Id(body);
            // The settings hold one body; painting another body starts its settings afresh.
            if (!settings.Matches(id))
            {
                (settings.baseMod, settings.baseId) = (id.m_modID, id.m_ID);
                settings.values.Clear();
                settings.colors.Clear();
            }
            BaseColorValue value = settings.colors.FirstOrDefault(current => current.key == region.Key);
            if (value == null)
            {
                int original = UnitBaseColorCatalog.Pack(region.Original);
                settings.colors.Add(value = new BaseColorValue { key = region.Key, red = original, blue = original });
            }
            if (blue) (value.blue, value.team) = (color, true);
            else value.red = color;
        }
    }

    /// <summary>
    /// The creator's formation panel: a button per unit adds it as a companion, and the companion
    /// added last is edited: its slot beside the leader a step each way, and its stats through a
    /// stat cell per creator stat whose wrapper is a draft of the companion's value.
    /// </summary>
    internal static class UnitFormationEditorPanel
    {
        internal static void Build(Transform panel, UnitEditorManager manager)
        {
            foreach (UnitBlueprint unit in DM.ContentDatabase.Instance().GetAllUnitBlueprints().ToArray())
                FleeDistanceEditorPanel.Button(panel, "Companion " + unit.Name, () => Add(manager, unit));
            FleeDistanceEditorPanel.Button(panel, "Companion right +", () => Move(manager, 1f, 0f));
            FleeDistanceEditorPanel.Button(panel, "Companion right -", () => Move(manager, -1f, 0f));
            FleeDistanceEditorPanel.Button(panel, "Companion forward +", () => Move(manager, 0f, 1f));
            FleeDistanceEditorPanel.Button(panel, "Companion forward -", () => Move(manager, 0f, -1f));
            foreach (UnitEditorManager.StatsWrapper stat in manager.Stats)
            {
                if (UnitFormationStats.FieldName(stat) == null) continue;
                var cell = new GameObject("Companion " + stat.name, typeof(RectTransform)).AddComponent<UnitEditorStatCell>();
                cell.transform.SetParent(panel, false);
                float step = (float)Math.Pow(10, Math.Floor(Math.Log10(stat.maxValue - stat.minValue))) / 10f;
                FleeDistanceEditorPanel.Button(panel, "Companion " + stat.name + " +", () => Step(manager, cell, stat, step));
                FleeDistanceEditorPanel.Button(panel, "Companion " + stat.name + " -", () => Step(manager, cell, stat, -step));
            }
        }

        private static FormationMember Last(UnitEditorManager manager) =>
            UnitFormationData.Get(UnitEditorDraft.ForEditor(manager))?.units.LastOrDefault();

        /// <summary>A unit that would lead back to the unit edited is not added, as in a companion's own editor.</summary>
        private static void Add(UnitEditorManager manager, UnitBlueprint unit)
        {
            if (UnitFormationData.WouldCreateCycle(unit, manager.GetCurrentID())) return;
            UnitBlueprint draft = UnitEditorDraft.ForEditor(manager);
            UnitFormation formation = UnitFormationData.Get(draft) ?? new UnitFormation();
            formation.units.Add(new FormationMember { unit = unit.Entity.GUID });
            UnitFormationData.Set(draft, formation);
        }

        private static void Move(UnitEditorManager manager, float right, float forward)
        {
            FormationMember member = Last(manager);
            if (member == null) return;
            member.right += right;
            member.forward += forward;
        }

        /// <summary>
        /// The cell shows a draft of the companion's current value; a step moves it within the
        /// stat's range, as the native slider does, and the companion's overrides take it.
        /// </summary>
        private static void Step(UnitEditorManager manager, UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat, float step)
        {
            FormationMember member = Last(manager);
            UnitBlueprint companion = UnitFormationData.ResolveMember(member);
            if (companion == null) return;
            string name = UnitFormationStats.FieldName(stat);
            UnitEditorManager.StatsWrapper draft = UnitFormationStats.CreateDraft(stat, UnitFormationStats.Read(companion, name));
            cell.Init(draft);
            UnitFormationStats.SetDraftValue(draft, Mathf.Clamp(draft.Value + step, draft.minValue, draft.maxValue));
            var overrides = UnitFormationStats.ReadOverrides(member.statsJson);
            overrides[name] = draft.Value;
            UnitFormationStats.Commit(member, UnitFormationStats.WriteOverrides(overrides));
        }
    }

    /// <summary>
    /// The creator's behaviour panel: per movement type of the creator and per targeting type that
    /// the targeting jobs know, a step button each way per profile field. An edit starts from the
    /// stored value or the native one, and a movement edit makes that profile the active one.
    /// </summary>
    internal static class UnitBehaviourEditorPanel
    {
        internal static void Build(Transform panel, UnitEditorManager manager)
        {
            foreach (object movement in manager.MovementTypesComponents)
                Fields(panel, manager, movement, false, (BehaviourRules.SpeedField, "speed", 1f, .1f), (BehaviourRules.PreferredField, "preferred range", 1f, .1f), (2, "turning", 1f, .1f));
            // Targeting types the game lacks are not offered.
            foreach (UnitBehaviourRuntime.TargetHook hook in UnitBehaviourRuntime.TargetHooks)
            {
                Type type = AccessTools.TypeByName(hook.Type);
                if (type == null) continue;
                var fields = new[] { (BehaviourRules.RadiusField, "radius", 0f, 1f), (BehaviourRules.WeightField, "distance weight", 0f, .1f) }
                    .Concat(hook.Constants.Select(constant => (constant.Index, "constant " + constant.Index, constant.Value, constant.Value / 10f)));
                Fields(panel, manager, Activator.CreateInstance(type), true, fields.ToArray());
            }
        }

        private static void Fields(Transform panel, UnitEditorManager manager, object component, bool targeting, params (int Field, string Name, float Native, float Step)[] fields)
        {
            string type = BehaviourCatalog.Key(component), label = "Behaviour " + UnitDefaultsControls.TypeName(component) + " ";
            foreach (var field in fields)
            {
                FleeDistanceEditorPanel.Button(panel, label + field.Name + " +", () => Step(manager, type, targeting, field.Field, field.Native, field.Step));
                FleeDistanceEditorPanel.Button(panel, label + field.Name + " -", () => Step(manager, type, targeting, field.Field, field.Native, -field.Step));
            }
        }

        private static void Step(UnitEditorManager manager, string type, bool targeting, int field, float native, float step)
        {
            UnitBlueprint draft = UnitEditorDraft.ForEditor(manager);
            UnitBehaviourSettings settings = UnitBehaviourData.Get(draft)?.Clone() ?? new UnitBehaviourSettings();
            BehaviourProfile profile = settings.Find(type, targeting)?.Clone() ?? new BehaviourProfile { type = type, targeting = targeting };
            float value = profile.Read(field, native) + step;
            int index = Array.LastIndexOf(profile.fields, field);
            if (index >= 0) profile.values[index] = value;
            else (profile.fields, profile.values) = (profile.fields.Append(field).ToArray(), profile.values.Append(value).ToArray());
            settings.Put(profile);
            if (!targeting) settings.activeMovement = type;
            UnitBehaviourData.Set(draft, settings);
        }
    }
}
