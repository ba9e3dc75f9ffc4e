/*
 * Pins stationary units in place and drains their health while a battle runs. Attach adds or
 * reuses the component on a qualifying unit. Start, or else the first FixedUpdate, anchors it by
 * recording the root pose and the pose of each rigidbody that belongs to this unit, then registers
 * it in Active. Freeze runs again in FixedUpdate and LateUpdate to disable locomotion and
 * animation parts, lock the bodies and snap them back to the recorded poses. FixedUpdate also adds
 * decay damage to a running debt, and ShiftAnchor moves the recorded poses so that later restores
 * follow a moved building.
 */
namespace MelneRenLocal {
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DefaultExecutionOrder(15000)]
internal sealed class BuildingRuntime : MonoBehaviour {
  /// <summary>
  /// Holds every anchored runtime; each add or remove triggers ArenaBuildingObstacles.Invalidate.
  /// </summary>
  internal static readonly HashSet<BuildingRuntime> Active = new HashSet<BuildingRuntime>();
  private Unit unit;
  internal Unit Troop => unit;
  private readonly List<MovementHandler> movementParts = new List<MovementHandler>();
  private readonly List<StepHandler> stepParts = new List<StepHandler>();
  private readonly List<Balance> balanceParts = new List<Balance>();
  private readonly List<RotationHandler> rotationParts = new List<RotationHandler>();
  private readonly List<Animator> animatorParts = new List<Animator>();
  private Rigidbody[] rigs;
  private Vector3[] positions;
  private Quaternion[] rotations;
  private Vector3 rootPosition;
  private Quaternion rootRotation;
  private bool anchored;
  /// <summary>
  /// Damage owed but not yet taken from health, carried across fixed steps so that losses too small
  /// to change a float are not dropped.
  /// </summary>
  private double pendingLoss;

  /// <summary>
  /// Moves the recorded root and every recorded rig position by the same offset and leaves
  /// rotations alone; before anchoring the arrays are not filled, so the call does nothing.
  /// </summary>
  internal void ShiftAnchor(Vector3 displacement) {
    if (!anchored) return;
    rootPosition += displacement;
    for (int a = 0; a < positions.Length; ++a) positions[a] += displacement;
  }

  /// <summary>
  /// Skips units that are not stationary, plus preview spawns and sample units; Freeze(false) locks
  /// the bodies without restoring a pose, because none may be recorded yet.
  /// </summary>
  internal static void Attach(Unit unit) {
    if (!BuildingKinds.Stationary(unit)
        || ArenaPreviewNative.Spawning || ArenaPreviewNative.IsSample(unit)) return;
    BuildingRuntime guard = unit.GetComponent<BuildingRuntime>();
    if (!guard) guard = unit.gameObject.AddComponent<BuildingRuntime>();
    guard.unit = unit;
    guard.Freeze(false);
  }

  /// <summary>
  /// Clears the anchor so that a re-enabled component records its current pose again on the next
  /// FixedUpdate.
  /// </summary>
  private void OnEnable() {
    anchored = false;
    pendingLoss = 0d;
  }

  private void Start() => Anchor();

  private void Anchor() {
    if (!unit) unit = GetComponent<Unit>();
    if (!unit || !unit.data) return;
    rootPosition = transform.position;
    rootRotation = transform.rotation;
    // Keeps only bodies whose nearest parent Unit is this one, so bodies of nested units are left
    // out; positions and rotations follow the same index order as rigs.
    rigs = GetComponentsInChildren<Rigidbody>(true)
      .Where(r => r.GetComponentInParent<Unit>() == unit).ToArray();
    positions = rigs.Select(r => r.position).ToArray();
    rotations = rigs.Select(r => r.rotation).ToArray();
    anchored = true;
    Freeze(true);
    Active.Add(this);
    ArenaBuildingObstacles.Invalidate();
    ArenaFriendlyProjectileBody.LocalBuildingPlaced(unit);
  }

  /// <summary>
  /// With restore true and an anchor recorded, also snaps the transform and each rig back to the
  /// anchored pose; the part lists are queried again on each call, so parts added later are
  /// disabled as well.
  /// </summary>
  internal void Freeze(bool restore) {
    if (!unit || !unit.data || !BuildingKinds.Stationary(unit)) return;
    unit.data.canFall = false;
    unit.data.takeFallDamage = false;
    GetComponentsInChildren(true, movementParts);
    foreach (var part in movementParts) part.enabled = false;
    GetComponentsInChildren(true, stepParts);
    foreach (var part in stepParts) part.enabled = false;
    GetComponentsInChildren(true, balanceParts);
    foreach (var part in balanceParts) part.enabled = false;
    GetComponentsInChildren(true, rotationParts);
    foreach (var part in rotationParts) part.enabled = false;
    GetComponentsInChildren(true, animatorParts);
    foreach (var part in animatorParts) part.enabled = false;
    if (unit.Input) {
      unit.Input.inputDirection = Vector3.zero;
      unit.Input.shift = false;
    }
    if (restore && anchored) transform.SetPositionAndRotation(rootPosition, rootRotation);
    // Before anchoring, rigs is null and the bodies are fetched fresh; their order need not match
    // positions, which is why the pose restore checks anchored.
    var items = rigs ?? GetComponentsInChildren<Rigidbody>(true);
    for (int a = 0; a < items.Length; ++a) {
      var rig = items[a];
      if (!rig) continue;
      rig.constraints = RigidbodyConstraints.FreezeRotation
        | RigidbodyConstraints.FreezePosition;
      rig.useGravity = false;
      if (!rig.isKinematic) {
        rig.velocity = Vector3.zero;
        rig.angularVelocity = Vector3.zero;
      }
      if (restore && anchored && a < positions.Length) {
        rig.position = positions[a];
        rig.rotation = rotations[a];
      }
    }
    // Ground positions are pinned to the recorded root, not to the current transform.
    if (anchored)
      unit.data.groundPosition = unit.data.groundMapPosition = rootPosition;
  }

  /// <summary>
  /// Anchors lazily if Start could not, and freezes before the decay guards, so dead, loading or
  /// non-battle units still stay pinned.
  /// </summary>
  private void FixedUpdate() {
    if (!anchored) Anchor();
    if (!unit || !unit.data || !BuildingKinds.TryMovement(unit.unitBlueprint,
        out var movement)) return;
    Freeze(true);
    if (unit.data.Dead || unit.isUnitCopy || ArenaPreviewNative.IsSample(unit)
        || MelneRen.Loading) return;
    if (MelneRen.Selected && !(ArenaSession.Current && ArenaSession.Current.Ready)) return;
    var deploying = GetComponent<ArenaUnitDeployment>();
    if (deploying && deploying.Waiting) return;
    var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
    if (state == null || state.GameState
        != Landfall.TABS.GameState.GameState.BattleState) return;
    var modes = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
    if (modes?.CurrentGameMode is Landfall.TABS.GameMode.UnitCreatorGameMode
        && !Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit) return;
    // Units carrying any of these components take no decay.
    if (GetComponent<ArenaGoldMine>() || GetComponent<ArenaMysteriousBarrels>()
        || GetComponent<ArenaNecromancy>() || GetComponent<ArenaMummyCoffin>()) return;
    var loss = BuildingRules.Loss(unit.data.maxHealth, movement.DecayPerSecond,
      movement.Mode, Time.fixedDeltaTime);
    if (loss <= 0d || !BuildingRules.Finite(unit.data.health) || unit.data.health <= 0f) return;
    pendingLoss += loss;
    if (pendingLoss <= 0d) return;
    // Example: health 100 and debt 0.3 give next 99.7; the debt drops by what actually left
    // health, so it ends near 0.
    var next = (float)System.Math.Max(0d, unit.data.health - pendingLoss);
    // If the debt is too small to change the float, for example 1e-7 against 100, health stays the
    // same and the debt keeps growing until it registers.
    if (next == unit.data.health) return;
    pendingLoss -= unit.data.health - next;
    unit.data.health = next;
    // Max clamps health at 0, and reaching 0 calls Die.
    if (next <= 0f) unit.data.healthHandler.Die(null);
  }

  /// <summary>
  /// Reapplies the lock after the frame's other updates may have moved bodies.
  /// </summary>
  private void LateUpdate() {
    if (anchored) Freeze(true);
  }

  /// <summary>
  /// Obstacles are invalidated only when this runtime was actually registered.
  /// </summary>
  private void OnDisable() {
    if (Active.Remove(this)) ArenaBuildingObstacles.Invalidate();
  }

  private void OnDestroy() {
    if (Active.Remove(this)) ArenaBuildingObstacles.Invalidate();
  }
}
}
