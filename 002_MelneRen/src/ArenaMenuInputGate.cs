/*
 * Decides whether device input events reach an arena menu and stops presses that began outside the
 * interactive state from leaking in. Suspend marks every key and mouse device currently held as
 * blocked. Accept then records presses and releases and rejects events for a blocked input until
 * its release clears it.
 */
using System;
using System.Collections.Generic;

internal sealed class ArenaMenuInputGate {
  readonly HashSet<Tuple<long,int>> keys = new HashSet<Tuple<long,int>>();
  readonly HashSet<Tuple<long,int>> blockedKeys = new HashSet<Tuple<long,int>>();
  readonly HashSet<long> mouse = new HashSet<long>();
  readonly HashSet<long> blockedMouse = new HashSet<long>();
  internal void Suspend() {
    blockedKeys.UnionWith(keys);
    blockedMouse.UnionWith(mouse);
  }

  internal bool Accept(ArenaDeviceEvent value, bool interactive) {
    // Kind 3 resets all tracking, and kind 2 drops every record for one device. Both report true.
    if (value.Kind == 3) {
      keys.Clear(); blockedKeys.Clear(); mouse.Clear(); blockedMouse.Clear();
      return true;
    }
    if (value.Kind == 2) {
      keys.RemoveWhere(key => key.Item1 == value.Device); blockedKeys.RemoveWhere(key => key.Item1 == value.Device);
      mouse.Remove(value.Device); blockedMouse.Remove(value.Device); return true;
    }
    if (value.Kind == 1) {
      var k = Tuple.Create(value.Device, value.Key);
      // This is read before the event updates the sets, so the release of a blocked key is also
      // rejected.
      bool heldBeforeMenu = blockedKeys.Contains(k);
      // A press while not interactive is blocked, so the key stays ignored after the menu becomes
      // interactive until it is released.
      if (value.Down) { keys.Add(k); if (!interactive) blockedKeys.Add(k); }
      else { keys.Remove(k); blockedKeys.Remove(k); }
      return interactive && !heldBeforeMenu;
    }
    if (value.Kind == 0) {
      bool heldBeforeMenu = blockedMouse.Contains(value.Device);
      // Bit 1 marks a button press and bit 2 a release. Both can appear in one event, and the
      // release is applied last.
      if ((value.Buttons & 1) != 0) { mouse.Add(value.Device); if (!interactive) blockedMouse.Add(value.Device); }
      if ((value.Buttons & 2) != 0) { mouse.Remove(value.Device); blockedMouse.Remove(value.Device); }
      return interactive && !heldBeforeMenu;
    }
    return false;
  }
}
