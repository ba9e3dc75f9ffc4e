/*
 * Borrows the game's PlacementUI mouse faction selector as a shop. The constructor records the
 * canvas, the group, the gamepad flag, and the active states of the selector and several top-bar
 * controls. SetVisible shows or hides the selector while keeping those controls off, and Dispose
 * hides it and restores every recorded value. Objects switched on along the way are recorded on
 * first touch, so Dispose can put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

internal sealed class ArenaNativeShop : IDisposable
{
	private readonly PlacementUI ui;
	private readonly GameObject legacy;
	private readonly SimpleStateAnimation animation;
	private readonly CanvasToggle toggle;
	private readonly Canvas canvas;
	private readonly CanvasGroup group;
	private readonly bool canvasEnabled, interactable, blocksRaycasts, gamepadMode, originalActive;
	private readonly float alpha;
	private readonly Dictionary<GameObject, bool> activeStates = new Dictionary<GameObject, bool>();
	private readonly List<GameObject> controls = new List<GameObject>();
	private bool? visible;
	private bool populated;

	private object Field(string name) { return AccessTools.Field(typeof(PlacementUI), name).GetValue(ui); }

	public ArenaNativeShop(PlacementUI ui)
	{
		this.ui = ui;
		legacy = (GameObject)Field("m_LegacyUnitSelect");
		animation = Field("m_LegacyUnitAnimator") as SimpleStateAnimation;
		toggle = ui.GetComponent<CanvasToggle>(); canvas = ui.GetComponent<Canvas>(); group = ui.GetComponent<CanvasGroup>();
		canvasEnabled = canvas && canvas.enabled;
		if (group) { alpha = group.alpha; interactable = group.interactable; blocksRaycasts = group.blocksRaycasts; }
		gamepadMode = (bool)Field("m_UseGamepadInputUI"); originalActive = ui.IsActive;
		// Checked after the readings above, so a missing selector throws before any state has
		// changed.
		if (!legacy) throw new InvalidOperationException("The native mouse faction selector is missing.");
		Remember(legacy);
		foreach (var name in new[] { "topButtons", "redMoney", "blueMoney", "m_ClearRedObject", "m_ClearBlueObject", "m_UnitInfoBar" })
		{
			var value = Field(name);
			var go = value as GameObject ?? (value as Component)?.gameObject;
			if (go) { Remember(go); controls.Add(go); }
		}
	}

	/// <summary>
	/// Only the first reading is kept, because that is the state to restore.
	/// </summary>
	private void Remember(GameObject go) { if (!activeStates.ContainsKey(go)) activeStates.Add(go, go.activeSelf); }
	/// <summary>
	/// Recurses to the root first so that ancestors switch on before their children, which leaves
	/// the node active in the hierarchy.
	/// </summary>
	private void ActivatePath(Transform node)
	{
		if (!node) return;
		ActivatePath(node.parent);
		if (!node.gameObject.activeSelf) { Remember(node.gameObject); node.gameObject.SetActive(true); }
	}

	public void SetVisible(bool show)
	{
		// visible starts as null, so the first call always runs; passing the current value again
		// does nothing.
		if (!ui || visible == show) return;
		visible = show;
		AccessTools.Method(typeof(PlacementUI), "HideUI").Invoke(ui, null);
		foreach (var control in controls) if (control) control.SetActive(false);
		AccessTools.Field(typeof(PlacementUI), "m_UseGamepadInputUI").SetValue(ui, false);
		if (show)
		{
			ActivatePath(legacy.transform); ActivatePath(ui.transform); ui.IsActive = true;
			if (toggle) toggle.TurnOn();
			if (canvas) canvas.enabled = true;
			if (group) { group.alpha = 1f; group.interactable = true; group.blocksRaycasts = true; }
			if (animation) animation.SetState(SimpleStateAnimation.State.ON);
			// Factions are drawn once only. Without a selected faction, the first display faction
			// is shown.
			if (!populated) { ui.RedrawFactions(); var faction = Field("m_selectedFaction") as Faction; if (!faction) faction = DM.ContentDatabase.Instance().GetAllFactions().FirstOrDefault(f => f && f.m_displayFaction); if (faction) ui.RedrawFactionUnits(faction); populated = true; }
			var brush = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>().CurrentGameMode.Brush;
			// Placement is unblocked but held off for 0.12 seconds after the shop opens.
			brush.UnblockPlacement(); brush.PreventPlacementBuffer(.12f);
		}
		else { legacy.SetActive(false); ui.IsActive = false; if (toggle) toggle.TurnOff(); }
	}

	public void Dispose()
	{
		if (!ui) return;
		// Hides the shop first, then restores the gamepad mode, active states, canvas and group
		// values captured earlier.
		SetVisible(false);
		AccessTools.Field(typeof(PlacementUI), "m_UseGamepadInputUI").SetValue(ui, gamepadMode);
		foreach (var pair in activeStates) if (pair.Key) pair.Key.SetActive(pair.Value);
		ui.IsActive = originalActive;
		if (toggle) { if (canvasEnabled) toggle.TurnOn(); else toggle.TurnOff(); }
		if (canvas) canvas.enabled = canvasEnabled;
		if (group) { group.alpha = alpha; group.interactable = interactable; group.blocksRaycasts = blocksRaycasts; }
	}
}
