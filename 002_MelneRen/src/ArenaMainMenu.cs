/*
 * Adds a launch button beside the game's native sandbox button on the main menu and keeps it
 * wired. Tick is polled; while the menu is active it finds the sandbox button as a template, then
 * reuses a copy already under the same parent by name or clones and relabels one. It reinstalls
 * its own click handler whenever onClick has been replaced. Each time the parent's child count
 * changes, it repositions the copy and calls the menu's private RebuildNavigation through
 * reflection.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class ArenaMainMenu {
    internal const string ButtonName = "MelneRen Button";
    private const string Label = "MELNEREN";

    private readonly Action launch;
    private readonly Action<string> log;
    private Button button;
    private Button template;
    /// <summary>
    /// Parent child count at the last positioning; -1 forces positioning on the next Tick.
    /// </summary>
    private int siblingCount;
    /// <summary>
    /// The event installed by BindClick, compared by reference to detect replacement.
    /// </summary>
    private Button.ButtonClickedEvent ownedClick;

    internal ArenaMainMenu(Action launch, Action<string> log) {
        this.launch = launch;
        this.log = log;
    }

    internal void Tick() {
        MainMenuButtons menu = MainMenuButtons.Instance;
        if (menu == null || !menu.gameObject.activeInHierarchy) return;
        if (button == null) {
            // Never claim the sandbox button; stock app and Steam text have drifted
            // across screen scenes, so a name match cannot identify SANDBOX by itself.
            template = menu.GetComponentsInChildren<Button>(true).FirstOrDefault(IsNativeSandbox);
            // No template yet; the next Tick tries again.
            if (template == null) return;
            ArenaUiSounds.CaptureMenuHover(template.GetComponent<UISounds>() ?? template.GetComponentInChildren<UISounds>(true));
            // Looking up the copy by name stops repeated ticks from cloning a second button when
            // the field is lost.
            Transform existing = template.transform.parent.Find(ButtonName);
            if (existing != null) button = existing.GetComponent<Button>();
            if (button == null) {
                GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
                copy.name = ButtonName;
                button = copy.GetComponent<Button>();
                BindClick();
                // All three text component types are relabelled, so the label shows whichever the
                // template uses.
                foreach (LocalizeText text in copy.GetComponentsInChildren<LocalizeText>(true)) { text.Localized = false; text.LocaleID = Label; }
                foreach (TMP_Text text in copy.GetComponentsInChildren<TMP_Text>(true)) text.text = Label;
                foreach (Text text in copy.GetComponentsInChildren<Text>(true)) text.text = Label;
                // The sibling index sets the order used by layout groups, keeping the copy right
                // after the template.
                copy.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
                copy.SetActive(true);
                button.interactable = true;
                siblingCount = -1;
                log("Added MelneRen main menu button.");
            }
        }
        // Any replacement of onClick, even an empty event, is undone here.
        if (button != null && (ownedClick == null || button.onClick != ownedClick)) BindClick();
        if (template != null && siblingCount != template.transform.parent.childCount) {
            PositionButton();
            AccessTools.Method(typeof(MainMenuButtons), "RebuildNavigation").Invoke(menu, null);
            siblingCount = template.transform.parent.childCount;
        }
    }

    private void BindClick() {
        ownedClick = new Button.ButtonClickedEvent();
        ownedClick.AddListener(() => launch());
        button.onClick = ownedClick;
    }

    /// <summary>
    /// Rejects names starting with "Arena", then accepts a match by object name, by locale ID (null
    /// treated as empty), or by trimmed visible text.
    /// </summary>
    private static bool IsNativeSandbox(Button candidate) {
        if (candidate.name.StartsWith("Arena", StringComparison.OrdinalIgnoreCase)) return false;
        if (candidate.name.IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (candidate.GetComponentsInChildren<LocalizeText>(true).Any(t => (t.LocaleID ?? "").IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
        return candidate.GetComponentsInChildren<TMP_Text>(true).Any(t => string.Equals(t.text.Trim(), "SANDBOX", StringComparison.OrdinalIgnoreCase));
    }

    private void PositionButton() {
        Transform parent = template.transform.parent;
        LayoutGroup layout = parent.GetComponent<LayoutGroup>();
        if (layout != null && layout.enabled) {
            // Layout-managed title scenes own every flow item; absolute siblings overlap
            // sign-in/server actions and can orphan the later Play UI.
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent as RectTransform);
            return;
        }
        // Borrow presentation, not placement. Several title scenes are layout-managed,
        // so copy the current sandbox metrics and choose an unoccupied local slot.
        RectTransform rect = button.transform as RectTransform;
        RectTransform original = template.transform as RectTransform;
        rect.anchorMin = original.anchorMin;
        rect.anchorMax = original.anchorMax;
        rect.pivot = original.pivot;
        rect.sizeDelta = original.sizeDelta;
        // Starts one template width plus 20 to the right. For example, width 200 moves it 220.
        Vector3 position = original.localPosition + Vector3.right * (original.rect.width + 20f);
        Button[] occupied = parent.GetComponentsInChildren<Button>(true)
            .Where(b => b.transform.parent == parent && b != button && b.gameObject.activeSelf).ToArray();
        // Steps down by height plus 10 while any active sibling button lies within one height; the
        // loop runs at most once per such button.
        for (int i = 0; i < occupied.Length && occupied.Any(b => (b.transform.localPosition - position).sqrMagnitude < original.rect.height * original.rect.height); i++)
            position += Vector3.down * (original.rect.height + 10f);
        button.transform.localPosition = position;
    }
}
