/*
 * Harmony patches that let the game's native unit and faction menu widgets run inside an arena
 * shop. Each patch calls Owner() on its widget. When that yields no shop, the original runs
 * unchanged. When it yields a shop, selection, expand toggling, icons and arrow state are routed
 * to ArenaFactionShop, or the native step is skipped. Drag code is rewritten to read the shop's
 * pointer while PointerContext is set around the call. Text-field LateUpdate runs with the event
 * system that the shop supplies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Arena inventory slots are native, but not database faction instances. Owner-confined prefixes
// suppress the original for these buttons.
[HarmonyPatch(typeof(UnitButton), "OnPointerClick")]
internal static class ArenaNativeUnitClick
{
    private static bool Prefix(UnitButton __instance, PointerEventData eventData)
    {
        if (!__instance.Owner())
            return true;
        // Only the left button selects; every other button is swallowed, since the original is
        // skipped either way.
        if (eventData.button == PointerEventData.InputButton.Left)
            __instance.PointerSelect();
        return false;
    }
}

[HarmonyPatch]
internal static class ArenaNativeDragInput
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ExpandedFactionUI), nameof(ExpandedFactionUI.Update));
        yield return AccessTools.Method(typeof(ExpandedFactionButton), "StartDragging");
    }

    /// <summary>
    /// Saves the previous context before setting this widget's shop, so a nested patched call puts
    /// back the outer value rather than clearing it.
    /// </summary>
    private static void Prefix(Component __instance, ref ArenaFactionShop __state)
    {
        __state = ArenaFactionShop.PointerContext;
        ArenaFactionShop.PointerContext = __instance.Owner();
    }

    /// <summary>
    /// Runs even when the original throws, so the context is always restored. Returning the
    /// exception rethrows it.
    /// </summary>
    private static Exception Finalizer(Exception __exception, ArenaFactionShop __state)
    {
        ArenaFactionShop.PointerContext = __state;
        return __exception;
    }

    /// <summary>
    /// While a context is set, only the shop's pointer is read. For example, MouseUp(1) is then
    /// always false.
    /// </summary>
    private static Vector3 MousePosition()
        => ArenaFactionShop.PointerContext
            ? ArenaFactionShop.PointerContext!.PointerPosition
            : Input.mousePosition;

    private static bool MouseUp(int button)
        => ArenaFactionShop.PointerContext
            ? button == 0 && ArenaFactionShop.PointerContext!.PointerReleased
            : Input.GetMouseButtonUp(button);

    private static bool MouseHeld(int button)
        => ArenaFactionShop.PointerContext
            ? button == 0 && ArenaFactionShop.PointerContext!.PointerHeld
            : Input.GetMouseButton(button);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Only calls on Input for the mouse position, GetMouseButtonUp and GetMouseButton are
            // rewritten; every other instruction passes through unchanged.
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Input))
            {
                var replacement = method.Name == "get_mousePosition" ? nameof(MousePosition)
                    : method.Name == nameof(Input.GetMouseButtonUp) ? nameof(MouseUp)
                    : method.Name == nameof(Input.GetMouseButton) ? nameof(MouseHeld)
                    : null;
                if (replacement != null)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ArenaNativeDragInput), replacement);
                }
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(ExpandedFactionUI), nameof(ExpandedFactionUI.BeginDragging))]
internal static class ArenaNativeDragParent
{
    private static void Postfix(ExpandedFactionUI __instance)
    {
        var shop = __instance.Owner();
        if (shop) shop.ConfineDrag(__instance);
    }
}

[HarmonyPatch(typeof(TMPro.TMP_InputField), "LateUpdate")]
internal static class ArenaNativeSearchFocus
{
    private static void Prefix(TMPro.TMP_InputField __instance, ref EventSystem? __state)
    {
        var shop = __instance.Owner();
        // Whatever EnterEvents returns is set back as EventSystem.current after LateUpdate, even
        // if it throws.
        if (shop) __state = shop!.EnterEvents();
    }

    private static Exception Finalizer(Exception __exception, EventSystem? __state)
    {
        if (__state) EventSystem.current = __state!;
        return __exception;
    }
}

[HarmonyPatch(typeof(FactionButton), "SetupFaction")]
internal static class ArenaNativeFactionIcon
{
    private static void Postfix(FactionButton __instance, FactionButton.FactionButtonData factionButtonData)
    {
        if (!__instance.Owner() || !factionButtonData.faction)
            return;
        // The icon loads asynchronously, and the callback checks that the button still exists,
        // because it may be destroyed before loading ends.
        factionButtonData.faction.Entity.GetSpriteIconAsync(sprite =>
        {
            if (__instance && sprite)
            {
                __instance.m_Image.sprite = sprite;
                __instance.m_Image.enabled = true;
            }
        });
    }
}

[HarmonyPatch(typeof(UnitButton), nameof(UnitButton.SelectUnit))]
internal static class ArenaNativeUnitSelect
{
    private static bool Prefix(UnitButton __instance, bool makeSound)
    {
        var shop = __instance.Owner();
        if (!shop)
            return true;
        // The voice plays only when the shop accepts the selection, makeSound is set and a main
        // camera exists. It sounds 25 units in front of the camera.
        if (shop!.SelectUnit(__instance.UnitID, __instance) && makeSound && Camera.main)
        {
            var blueprint = ContentDatabase.Instance().GetUnitBlueprint(__instance.UnitID);
            var transform = Camera.main!.transform;
            ServiceLocator.GetService<SoundPlayer>().PlaySoundEffectNonAlloc(blueprint.VocalPathData, 1f,
                transform.position + transform.forward * 25f, SoundEffectVariations.MaterialType.None,
                pitch: blueprint.VoicePitch);
        }
        return false;
    }
}

[HarmonyPatch(typeof(UnitButton), "DelayedSelect")]
internal static class ArenaNativeDelayedSelection
{
    private static bool Prefix(UnitButton __instance, ref System.Collections.IEnumerator __result)
    {
        var shop = __instance.Owner();
        if (!shop)
            return true;
        // The native coroutine is replaced by the shop's highlight routine.
        __result = shop!.HighlightSelected(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(FactionButton), nameof(FactionButton.OnPointerDown))]
internal static class ArenaNativeExpandClick
{
    private static bool Prefix(FactionButton __instance, PointerEventData eventData)
    {
        var shop = __instance.Owner();
        if (!shop)
            return true;
        // Clicks toggle only on buttons that are expand buttons; every other press does nothing.
        if (eventData.button == PointerEventData.InputButton.Left && __instance.m_factionButtonData.expandButton)
            shop!.ToggleExpanded();
        return false;
    }
}

[HarmonyPatch(typeof(ExpandedFactionUI), "ToggleUI")]
internal static class ArenaNativeExpandedToggle
{
    private static bool Prefix(ExpandedFactionUI __instance)
    {
        var shop = __instance.Owner();
        if (!shop)
            return true;
        shop!.ToggleExpanded();
        return false;
    }
}

[HarmonyPatch(typeof(ExpandedFactionUI), nameof(ExpandedFactionUI.SelectFirst))]
internal static class ArenaNativeExpandedFocus
{
    // Native's hidden keyboard-navigation focus is unrelated to the preview's pointer mode.
    private static System.Collections.IEnumerator None() { yield break; }

    private static bool Prefix(ExpandedFactionUI __instance, ref System.Collections.IEnumerator __result)
    {
        if (!__instance.Owner())
            return true;
        // An empty enumerator, so the native coroutine ends immediately.
        __result = None();
        return false;
    }
}

[HarmonyPatch(typeof(ExpandedFactionButton), nameof(ExpandedFactionButton.ToggleFaction))]
internal static class ArenaNativeExpandedController
{
    /// <summary>
    /// Skips the native toggle for shop-owned buttons, with no replacement.
    /// </summary>
    private static bool Prefix(ExpandedFactionButton __instance)
        => !__instance.Owner();
}

[HarmonyPatch(typeof(NextUnitButton), "OnUpdatedList")]
internal static class ArenaNativeUnitArrows
{
    private static bool Prefix(NextUnitButton __instance)
    {
        if (!__instance.Owner())
            return true;
        bool expanded = __instance.m_layoutGroup.IsExpandedFaction();
        // Writes the private shouldBeDisabled field. The arrow and its highlight show only in the
        // expanded view, and the button is enabled only when expanded and able to scroll further.
        bool shouldBeDisabled = !__instance.m_layoutGroup.CanMoveListMore(__instance.m_increament);
        AccessTools.Field(typeof(NextUnitButton), "shouldBeDisabled").SetValue(__instance, shouldBeDisabled);
        __instance.m_arrow.enabled = expanded;
        ((Image)AccessTools.Field(typeof(SimpleButton), "m_highlight").GetValue(__instance)).enabled = expanded;
        if (shouldBeDisabled || !expanded)
            __instance.DisableButton();
        else
            __instance.EnableButton();
        return false;
    }
}
