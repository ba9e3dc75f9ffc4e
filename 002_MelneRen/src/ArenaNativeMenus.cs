/*
 * Detects open native game menus and forces the time service into a locked pause at zero speed; a
 * Harmony postfix reports each opened settings screen to the current arena session.
 */
using BepInEx; using GamepadUI.StateManager.Core; using HarmonyLib; using Landfall.TABS; using UnityEngine;

internal static class ArenaNativeMenus
{
	internal static bool Open(PlacementUI placement, UIStateManager.InterfaceStateManager menus, SettingsHandler currentSettings = null)
	{
		if (Active(currentSettings) || placement && placement.IsAnyMenuOpen) return true;
		return menus && (Active(menus.GetUIComponent<EscapeMenuComponent>()) || Active(menus.GetUIComponent<SettingsHandler>()));
	}

	private static bool Active(UIComponentBase component) { return component && (component.IsActive || component.IsBackgrounded); }

	/// <summary>
	/// Returns early when the game is already paused, locked and at zero scale. Otherwise it
	/// unlocks first so that SetState can apply, then pauses and locks again.
	/// </summary>
	internal static void Hold(Landfall.TABS.Services.ITimeService time)
	{
		if (time == null) return;
		if (time.IsPaused() && time.IsLocked() && Mathf.Approximately(time.CurrentTargetTimeScale, 0f) &&
			Mathf.Approximately(UnityEngine.Time.timeScale, 0f)) return;
		time.Unlock(); time.SetState(0f, 0f, true); time.Pause(); time.Lock();
	}
}

[HarmonyPatch(typeof(SettingsHandler), "OnOpen")]
internal static class ArenaSettingsPausePatch
{
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(SettingsHandler __instance) { ArenaSession.Current?.NativeSettingsOpened(__instance); }
}
