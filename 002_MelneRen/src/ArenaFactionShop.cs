using System;
using System.Collections;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// One player's copy of the game's faction and unit selector, driven by that player's arena
/// pointer instead of the system mouse. The native buttons under it find it through Owner(), and
/// the patches in ArenaNativeUnitMenu route their clicks, drags, search focus and selection here.
/// </summary>
internal sealed class ArenaFactionShop : MonoBehaviour
{
    /// <summary>The shop whose pointer stands in for Input while a native drag method runs.</summary>
    internal static ArenaFactionShop PointerContext { get; set; }
    internal ArenaLocalSeat Seat;
    internal EventSystem Events;
    internal GameObject ExpandedView;
    internal Action<DatabaseID> Selected;
    internal bool Expanded { get; private set; }
    internal DatabaseID Selection { get; private set; }

    // The seat's pointer runs top-down over the window; Input's runs bottom-up.
    internal Vector3 PointerPosition => Seat == null ? Vector3.zero : new Vector3(Seat.X * Screen.width, (1f - Seat.Y) * Screen.height, 0f);
    internal bool PointerHeld => Seat != null && Seat.PointerHeld;
    internal bool PointerReleased => Seat != null && Seat.Released;

    /// <summary>Keeps the dragged faction list inside this shop's rect.</summary>
    internal void ConfineDrag(ExpandedFactionUI ui)
    {
        var area = transform as RectTransform;
        var dragged = ui ? ui.transform as RectTransform : null;
        if (!area || !dragged || dragged == area) return;
        Vector3[] outer = new Vector3[4], inner = new Vector3[4];
        area.GetWorldCorners(outer); dragged.GetWorldCorners(inner);
        Vector3 shift = Vector3.zero;
        // Corners 0 and 2 are the bottom-left and top-right; each axis moves back by its overhang.
        for (int axis = 0; axis < 2; axis++)
        {
            if (inner[0][axis] < outer[0][axis]) shift[axis] = outer[0][axis] - inner[0][axis];
            else if (inner[2][axis] > outer[2][axis]) shift[axis] = outer[2][axis] - inner[2][axis];
        }
        dragged.position += shift;
    }

    /// <summary>Makes this shop's event system current and hands back the one it replaced.</summary>
    internal EventSystem EnterEvents()
    {
        EventSystem previous = EventSystem.current;
        if (Events) EventSystem.current = Events;
        return previous;
    }

    /// <summary>Passes the pick to the player; false when nobody takes picks from this shop.</summary>
    internal bool SelectUnit(DatabaseID unit, UnitButton button)
    {
        if (Selected == null || !button) return false;
        Selection = unit;
        Selected(unit);
        return true;
    }

    /// <summary>After a frame, marks the picked button as this shop's selected object.</summary>
    internal IEnumerator HighlightSelected(UnitButton button)
    {
        yield return null;
        if (button && Events && button.UnitID == Selection) Events.SetSelectedGameObject(button.gameObject);
    }

    internal void ToggleExpanded()
    {
        Expanded = !Expanded;
        if (ExpandedView) ExpandedView.SetActive(Expanded);
    }

    private void OnDisable()
    {
        if (PointerContext == this) PointerContext = null;
    }
}

internal static class ArenaFactionShopOwner
{
    /// <summary>The arena shop that holds this native UI part, or null for the game's own menus.</summary>
    internal static ArenaFactionShop Owner(this Component part) { return part ? part.GetComponentInParent<ArenaFactionShop>() : null; }

    /// <summary>A pointer click picks the unit through the (patched) native selection, with its sound.</summary>
    internal static void PointerSelect(this UnitButton button) { button.SelectUnit(true); }
}
