/*
 * Animates a three-launcher slingshot tower on top of a hidden native ranged weapon.
 * BuildHierarchy validates the metadata, builds aim, pouch, muzzle, stone and band pivots, and
 * moves the named meshes under them. Mount adopts a RangeWeapon and hooks its attack-call and
 * shoot events to Prepare and Release. Each volley draws every pouch by the native charge and
 * fires launchers in turn, moving the weapon to each launcher's muzzle. Release indexes the pivot
 * arrays directly, so BuildHierarchy must run before shots arrive. Harmony patches report the
 * current muzzle as the weapon position and keep spawned stones from hitting their own tower.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A high execution order makes this LateUpdate run after default-order scripts, so its weapon
/// placement is the last one applied in the frame.
/// </summary>
[DefaultExecutionOrder(11000)]
internal sealed class ArenaSlingshotAttack : MonoBehaviour {
  /// <summary>
  /// Reads the native private spawn delay counter, which ChargeProgress turns into how far the
  /// pouches are drawn.
  /// </summary>
  static readonly AccessTools.FieldRef<RangeWeapon, float> delayCounter =
    AccessTools.FieldRefAccess<RangeWeapon, float>("spawnDelayCounter");
  /// <summary>
  /// Reads the private object that ShowProjectile spawned, so that Mount can hide it.
  /// </summary>
  static readonly AccessTools.FieldRef<ShowProjectile, GameObject> heldDisplay =
    AccessTools.FieldRefAccess<ShowProjectile, GameObject>("spawned");

  /// <summary>
  /// There is one entry per launcher, except Bands and BandDirections, which hold twelve entries
  /// indexed as launcher * 4 + band.
  /// </summary>
  public Transform[] Yaws, Pouches, Muzzles, Bands;
  public GameObject[] LoadedStones;
  public Vector3[] PouchRest, DrawOffsets, BandDirections;
  Unit unit;
  RangeWeapon weapon;
  UnityAction prepare, release;
  /// <summary>
  /// winding stays true from Prepare until the volley's last release; unloaded is true from a
  /// release until the stones are shown again.
  /// </summary>
  bool winding, unloaded;
  float releaseElapsed;
  /// <summary>
  /// Counts the releases in the current volley; emitted % 3 picks the next launcher.
  /// </summary>
  int emitted;

  internal Transform CurrentMuzzle {
    get {
      if (Muzzles == null || Muzzles.Length != 3) return null;
      // This is the muzzle of the launcher that fired last, or launcher 0 before any shot: emitted
      // 0 or 1 gives 0, emitted 2 gives 1, and emitted 4 gives 0.
      return Muzzles[Math.Max(0, emitted - 1) % 3];
    }
  }

  internal static void Validate(ArenaBuildingUnits.BuildingAssetData data) {
    // A point is valid only when it has exactly three finite components.
    bool Point(float[] v) { return v != null && v.Length == 3 && v.All(h => !float.IsNaN(h) && !float.IsInfinity(h)); }
    if (data == null || data.slingshots?.Length != 3)
      throw new InvalidDataException("Slingshot Tower metadata: expected three slingshots, got " + (data == null ? "null" : data.slingshots?.Length.ToString() ?? "null") + ".");
    for (int i = 0; i < 3; i++) {
      var s = data.slingshots[i];
      if (s == null || !Point(s.pivot) || !Point(s.pouch) || !Point(s.drawOffset) || s.bands?.Length != 4)
        throw new InvalidDataException("Slingshot Tower metadata: launcher " + i + " is missing its pivot, pouch, draw offset or four bands.");
      for (int b = 0; b < 4; b++) {
        var e = s.bands[b];
        // Rest directions must be non-zero because Pose divides by their length and LookRotation
        // needs a direction.
        if (e == null || string.IsNullOrEmpty(e.role) || !Point(e.tip) || !Point(e.restDirection) || ArenaBuildingUnits.BuildingAssetData.Vector(e.restDirection).sqrMagnitude < 0.0001f)
          throw new InvalidDataException("Slingshot Tower metadata: launcher " + i + ", band " + b + " is missing its mesh role, tip or rest direction.");
      }
    }
  }

  internal void BuildHierarchy(GameObject visual, ArenaBuildingUnits.BuildingAssetData data) {
    Validate(data);
    Yaws = new Transform[3]; Pouches = new Transform[3]; Muzzles = new Transform[3];
    Bands = new Transform[12]; LoadedStones = new GameObject[3];
    PouchRest = new Vector3[3]; DrawOffsets = new Vector3[3]; BandDirections = new Vector3[12];
    Transform Pivot(string name, float[] position, Transform parent) {
      var o = new GameObject(name).transform;
      // Parent under visual, set local position, then reparent to the intended
      // animation parent keeping the world transform.
      o.SetParent(visual.transform, false);
      o.localPosition = ArenaBuildingUnits.BuildingAssetData.Vector(position);
      // Keeping the world transform means the metadata position is read in the visual's space,
      // whatever the animation parent is.
      o.SetParent(parent, true);
      return o;
    }
    void Attach(string role, Transform parent) {
      // Every MeshFilter whose name ends in "_" plus the role moves, keeping its world pose, so it
      // follows its pivot from then on.
      var meshes = visual.GetComponentsInChildren<MeshFilter>(true).Where(m => m.name.EndsWith("_" + role, StringComparison.Ordinal)).ToArray();
      if (meshes.Length == 0) throw new InvalidDataException("Missing Slingshot Tower mesh role: " + role);
      foreach (var m in meshes) m.transform.SetParent(parent, true);
    }
    for (int launcher = 0; launcher < 3; launcher++) {
      var s = data.slingshots[launcher];
      Yaws[launcher] = Pivot("Slingshot " + launcher + " aim", s.pivot, visual.transform);
      Pouches[launcher] = Pivot("Slingshot " + launcher + " pouch", s.pouch, Yaws[launcher]);
      // Same local pouch XYZ as the visible leather sling, but it does not follow pullback.
      Muzzles[launcher] = Pivot("Slingshot " + launcher + " emission", s.pouch, Yaws[launcher]);
      Attach("Fork" + launcher, Yaws[launcher]);
      Attach("Pouch" + launcher, Pouches[launcher]);
      // The stone pivot sits under the pouch, so the loaded stone moves with the draw.
      LoadedStones[launcher] = Pivot("Slingshot " + launcher + " loaded stone", s.pouch, Pouches[launcher]).gameObject;
      Attach("Ammo" + launcher, LoadedStones[launcher].transform);
      // The rest position is captured after reparenting, so it is local to the yaw pivot, which is
      // the space Pose writes in.
      PouchRest[launcher] = Pouches[launcher].localPosition;
      DrawOffsets[launcher] = ArenaBuildingUnits.BuildingAssetData.Vector(s.drawOffset);
      for (int b = 0; b < 4; b++) {
        // For example, launcher 2 band 3 is index 11.
        int i = launcher * 4 + b; var e = s.bands[b];
        Bands[i] = Pivot("Slingshot " + e.role, e.tip, Yaws[launcher]);
        BandDirections[i] = ArenaBuildingUnits.BuildingAssetData.Vector(e.restDirection);
        // This matches Pose at amount 0: the band points along its rest direction at unit length.
        Bands[i].localRotation = Quaternion.LookRotation(BandDirections[i], Vector3.up);
        Attach(e.role, Bands[i]);
      }
    }
    ApplyDraw(0);
    SetLoaded(true);
  }

  internal void Mount(Weapon native) {
    if (!native || native == weapon) return;
    // Only the first ranged weapon is adopted; any later or non-ranged weapon is simply hidden.
    if (weapon) { native.gameObject.SetActive(false); return; }
    weapon = native as RangeWeapon;
    if (!weapon) { native.gameObject.SetActive(false); return; }
    unit = GetComponent<Unit>(); weapon.connectedData = unit.data;
    native.transform.SetParent(transform, false);
    // Hide the native projectile display and every renderer of the native weapon.
    foreach (var link in native.GetComponentsInChildren<ShowProjectile>(true)) {
      link.enabled = false;
      var spawned = heldDisplay(link);
      if (spawned) foreach (var r in spawned.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; r.forceRenderingOff = true; }
    }
    // The native weapon stays invisible, cannot be hit and is frozen in place, so only its
    // shooting logic is used.
    foreach (var r in native.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; r.forceRenderingOff = true; }
    foreach (var c in native.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    foreach (var body in native.GetComponentsInChildren<Rigidbody>(true)) {
      body.useGravity = false;
      body.constraints = RigidbodyConstraints.FreezeAll;
    }
    var holdable = native.GetComponent<Holdable>();
    if (holdable) {
      // The unit is marked as holding the weapon and ignoring disarm, and the component is turned
      // off so it does not move the weapon.
      holdable.holderData = unit.data; holdable.held = true; holdable.ignoreDissarm = true;
      holdable.enabled = false;
    }
    var origin = weapon.GetComponentInChildren<ShootPosition>(true);
    // With the shoot position zeroed, shots start at the weapon transform, which PlaceWeapon keeps
    // on a muzzle.
    if (origin) { origin.transform.localPosition = Vector3.zero; origin.transform.localRotation = Quaternion.identity; }
    // The delegates are stored so that OnDestroy can remove the same instances.
    prepare = Prepare; release = Release;
    weapon.getAttackCallEvent.AddListener(prepare);
    weapon.shootEvent.AddListener(release);
    PlaceWeapon(0);
  }

  void Prepare() {
    if (!isActiveAndEnabled || !weapon || !unit || !unit.data || unit.data.Dead) return;
    // A new attack call starts a fresh volley with all stones loaded and the pouches drawn to the
    // current charge.
    emitted = 0; winding = true; unloaded = false;
    SetLoaded(true); ApplyDraw(ChargeProgress());
    PlaceWeapon(0);
  }
  void Release() {
    if (!isActiveAndEnabled || !weapon || !unit || !unit.data || unit.data.Dead) return;
    // The launcher is chosen before the count rises; with numberOfObjects 3, emitted goes 1, 2, 3
    // and the third release ends the winding.
    int i = emitted % 3;
    // The firing launcher snaps to rest while the others keep their draw.
    PlaceWeapon(i); Pose(i, 0);
    LoadedStones[i].SetActive(false);
    emitted++; unloaded = true; releaseElapsed = 0;
    if (emitted >= weapon.numberOfObjects) { winding = false; ApplyDraw(0); }
  }

  float ChargeProgress() {
    // For example, a counter of 0.25 with a spawnDelay of 0.5 gives 0.5; with no delay the pouches
    // are fully drawn.
    return weapon && weapon.spawnDelay > 0f ? Mathf.Clamp01(delayCounter(weapon) / weapon.spawnDelay) : 1f;
  }
  void SetLoaded(bool loaded) {
    if (LoadedStones == null) return;
    foreach (var stone in LoadedStones) if (stone) stone.SetActive(loaded);
  }
  void ApplyDraw(float amount) {
    if (Pouches == null) return;
    for (int launcher = 0; launcher < 3; launcher++) Pose(launcher, amount);
  }
  void Pose(int i, float amount) {
    Pouches[i].localPosition = PouchRest[i] + DrawOffsets[i] * amount;
    for (int b = 0; b < 4; b++) {
      int index = i * 4 + b;
      // The band stretches from its tip toward the moved pouch. For example, a rest direction of
      // (0,0,1) with a draw offset of (0,0,1) at amount 0.5 gives (0,0,1.5) and a z scale of 1.5.
      Vector3 direction = BandDirections[index] + DrawOffsets[i] * amount;
      Bands[index].localRotation = Quaternion.LookRotation(direction, Vector3.up);
      Bands[index].localScale = new Vector3(1, 1, direction.magnitude / BandDirections[index].magnitude);
    }
  }
  void PlaceWeapon(int index) {
    if (weapon && Muzzles != null) weapon.transform.SetPositionAndRotation(Muzzles[index].position, Muzzles[index].rotation);
  }

  void LateUpdate() {
    if (!unit) unit = GetComponent<Unit>();
    if (!unit || !unit.data || unit.data.Dead || Yaws == null) return;
    // Point each independent yaw at the current target each frame.
    var target = unit.data.targetMainRig;
    if (target && unit.data.targetData && !unit.data.targetData.Dead &&
        !ArenaLightningStatus.Blocks(unit) && !ArenaUnitDeployment.Deploying(unit)) {
      for (int i = 0; i < 3; i++) {
        Vector3 local = transform.InverseTransformDirection(target.position - Yaws[i].position);
        // Only the horizontal heading is used: a local offset of (5, y, 5) gives 45°, whatever y
        // is.
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        Yaws[i].localRotation = Quaternion.RotateTowards(
          Yaws[i].localRotation, Quaternion.Euler(0, yaw, 0), 120f * Time.deltaTime);
      }
    }
    // Launchers that have already fired stay at rest, while the rest follow the charge.
    if (winding && weapon) for (int i = 0; i < 3; i++) Pose(i, i < emitted ? 0 : ChargeProgress());
    if (unloaded) releaseElapsed += Time.deltaTime;
    // Stones come back only after the volley ends, at least 0.12 s after the last release, and
    // once the counter reaches 80% of the cooldown; a cooldown of 2 needs 1.6.
    if (unloaded && !winding && weapon && releaseElapsed >= 0.12f &&
        weapon.internalCounter >= Math.Max(0f, weapon.internalCooldown) * 0.8f) {
      // Most of the native cooldown has elapsed for this volley.
      unloaded = false; SetLoaded(true);
    }
    // This uses the same muzzle choice as CurrentMuzzle.
    PlaceWeapon(emitted == 0 ? 0 : (emitted - 1) % 3);
  }
  /// <summary>
  /// Disabling drops any half-finished volley and returns every launcher to rest and loaded.
  /// </summary>
  void OnDisable() { winding = false; unloaded = false; emitted = 0; ApplyDraw(0); SetLoaded(true); }
  void OnDestroy() {
    if (!weapon) return;
    weapon.getAttackCallEvent.RemoveListener(prepare);
    weapon.shootEvent.RemoveListener(release);
  }
}

// Report the current slingshot's emission point as the unit's weapon position.
[HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "GetRightWeaponPosition")]
internal static class ArenaSlingshotMuzzlePatch {
  static void Postfix(Landfall.TABS.AI.UnitAPI __instance, ref Vector3 __result) {
    var s = __instance.GetComponent<ArenaSlingshotAttack>();
    // Units without this component, or without built muzzles, keep the native result.
    if (s && s.CurrentMuzzle) __result = s.CurrentMuzzle.position;
  }
}

// Ignores collisions between a projectile and its launcher's colliders, restoring
// them when the projectile is disabled or destroyed.
internal sealed class ArenaSlingshotProjectile : MonoBehaviour {
  /// <summary>
  /// Only pairs this component turned off are kept, so Restore does not re-enable collisions
  /// ignored by other code.
  /// </summary>
  readonly List<KeyValuePair<Collider, Collider>> owned = new List<KeyValuePair<Collider, Collider>>();
  internal void Apply(Unit launcher) {
    // Earlier pairs are restored first, so applying again never leaves stale ignores behind.
    Restore();
    if (!launcher) return;
    foreach (var stone in GetComponentsInChildren<Collider>(true)) {
      // Only colliders that are enabled and active at the time of Apply are paired.
      if (!stone.enabled || !stone.gameObject.activeInHierarchy) continue;
      foreach (var body in launcher.GetComponentsInChildren<Collider>(true)) {
        if (!body.enabled || !body.gameObject.activeInHierarchy || Physics.GetIgnoreCollision(stone, body)) continue;
        Physics.IgnoreCollision(stone, body, true);
        owned.Add(new KeyValuePair<Collider, Collider>(stone, body));
      }
    }
  }
  internal void Restore() {
    foreach (var pair in owned) if (pair.Key && pair.Value) Physics.IgnoreCollision(pair.Key, pair.Value, false);
    owned.Clear();
  }
  void OnDisable() { Restore(); }
  void OnDestroy() { Restore(); }
}
[HarmonyPatch(typeof(RangeWeapon), "SetTeamHolder")]
internal static class ArenaSlingshotProjectilePatch {
  static void Postfix(RangeWeapon __instance, GameObject spawnedObject) {
    if (!spawnedObject) return;
    var launcher = __instance.connectedData ? __instance.connectedData.unit : null;
    var guard = spawnedObject.GetComponent<ArenaSlingshotProjectile>();
    // A guard left on the object from an earlier launch is restored when the current launcher is
    // not a slingshot tower.
    if (!launcher || !launcher.GetComponent<ArenaSlingshotAttack>()) { if (guard) guard.Restore(); return; }
    if (!guard) guard = spawnedObject.AddComponent<ArenaSlingshotProjectile>();
    guard.Apply(launcher);
  }
}

internal static class ArenaSlingshotWeapon {
  internal static readonly DatabaseID Id = new DatabaseID(1739210401, 108);
  internal static GameObject Create(GameObject source, Transform storage, Sprite icon) {
    if (!source.GetComponent<RangeWeapon>() || !source.GetComponent<WeaponItem>())
      throw new InvalidDataException("Native Boulder Throw weapon is missing its ranged/item components.");
    // The clone is made under storage, and the source must already carry both the ranged and item
    // components.
    var item = UnityEngine.Object.Instantiate(source, storage, false);
    item.name = "Slingshot Volley";
    foreach (var link in item.GetComponentsInChildren<ShowProjectile>(true)) link.enabled = false;
    var data = item.GetComponent<WeaponItem>();
    var entity = data.Entity.ShallowCopy();
    entity.GUID = Id;
    entity.Name = "Slingshot Volley (Boulder Throw)";
    entity.SetUnlockKey("");
    entity.SetSpriteIcon(icon);
    // The item's private entity is set to the ShallowCopy result, which carries the new Id, name
    // and icon and an empty unlock key.
    AccessTools.Field(typeof(WeaponItem), "m_entity").SetValue(data, entity);
    // Three projectiles per attack match the three launchers and the volley end in Release; with
    // no per-spawn delay, the spacing comes only from the native shoot timing.
    var w = item.GetComponent<RangeWeapon>(); w.numberOfObjects = 3; w.delayPerSpawn = 0f; w.maxProjectilesPerFrane = 0;
    return item;
  }
}
