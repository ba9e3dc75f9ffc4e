/*
 * Runs a building whose barrels burst as its health falls, and separately resolves and spawns one
 * saved custom Halfling unit. ArenaMysteriousBarrels initialises its decay settings lazily and
 * drains health each physics step through DecayClock. After each health change it asks Progress
 * how many barrels newly crossed their threshold, then bursts, hides and removes the body of each
 * one. Harmony hooks on HealthHandler.TakeDamage and Die re-run that check straight away, and
 * death counts as zero health. The Halfling resolver caches a found blueprint and retries a failed
 * lookup no sooner than five seconds later.
 */
using System;
using System.IO;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class ArenaMysteriousBarrelsHalfling {
	internal static readonly DatabaseID Id = new DatabaseID(-2, 1970200418);
	static bool warned;
	static Landfall.TABS.UnitBlueprint resolved;
	/// <summary>
	/// Unscaled time before which a failed lookup is not retried; it starts at negative infinity so
	/// the first call searches.
	/// </summary>
	static float retryAt = float.NegativeInfinity;

	internal static bool TryResolve(out Landfall.TABS.UnitBlueprint blueprint) {
		// A cached blueprint whose UnitBase is gone is looked up again.
		if (resolved && resolved.UnitBase) {
			blueprint = resolved;
			return true;
		}
		blueprint = null;
		if (Time.unscaledTime < retryAt) {
			return false;
		}
		if (!Find(out blueprint)) {
			retryAt = Time.unscaledTime + 5f;
			return false;
		}
		resolved = blueprint;
		return true;
	}

	/// <summary>
	/// Tries the shipped units first, then the user content database, then loads the unit file from
	/// disk, checks its id and registers it. Any exception is logged the first time only and
	/// returns false.
	/// </summary>
	static bool Find(out Landfall.TABS.UnitBlueprint blueprint) {
		blueprint = null;
		try {
			if (ArenaShippedUnits.Available) {
				ArenaShippedUnits.Cards();
				blueprint = ArenaShippedUnits.Find(Id);
				if (blueprint && blueprint.UnitBase) {
					return true;
				}
			}
			var database=ContentDatabase.Instance();
			if (database?.UserContentDatabase == null) {
				return false;
			}
			blueprint = database.UserContentDatabase.GetUnitBlueprint(Id);
			if (blueprint && blueprint.IsCustomUnit && blueprint.UnitBase) {
				return true;
			}
			string path = ArenaBuildingContentFiles.ContentPath(CustomContentFilePaths.UnitDirectoryPath, Id.ToString(), CustomContentFilePaths.FileEndingUnit);
			if (!File.Exists(path)) {
				throw new FileNotFoundException("The owner's saved custom Halfling is missing.", path);
			}
			var serialized = DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(File.ReadAllBytes(path));
			// A file whose stored id differs from Id is rejected rather than registered.
			if (serialized.m_id != Id) {
				throw new InvalidDataException("Custom Halfling identity does not match its saved file.");
			}
			blueprint = UnitBlueprint.DeserializedUnit(serialized, database.AssetLoader, database.LandfallContentDatabase);
			blueprint.SetCustomUnit(0, path);
			blueprint.SetIconPath(Path.Combine(Path.GetDirectoryName(path), "icon.png"));
			database.AddUserUnitBlueprint(blueprint);
			return blueprint && blueprint.UnitBase;
		} catch (Exception exception) {
			blueprint = null;
			if (!warned) {
				warned = true;
				MelneRen.Instance.LogBuilding("Mysterious Barrels requires the saved custom Halfling (-2,1970200418). No vanilla substitute is used. " + exception.Message, true);
			}
			return false;
		}
	}

	internal static void Spawn(Transform source, Team team, Collider building, Vector3 outward) {
		Landfall.TABS.UnitBlueprint blueprint;
		if (!TryResolve(out blueprint)) {
			return;
		}

		Vector3 start = source.position;
		// Red units face +90 degrees of yaw and every other team faces -90.
		Quaternion facing = Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f);
		Landfall.TABS.Unit unit;
		blueprint.Spawn(start + Vector3.up * 0.2f, facing, team, out unit, 1f, false, true, 0, null);
		if (!unit) {
			throw new InvalidOperationException("The saved custom Halfling did not spawn.");
		}
		// Every root of the new unit is moved into the source's scene.
		foreach (GameObject root in ArenaDeploymentCollision.Roots(unit)) {
			if (root && root.scene != source.gameObject.scene) {
				SceneManager.MoveGameObjectToScene(root, source.gameObject.scene);
			}
		}
		unit.UnfreezeBody();
		unit.api.SetActive(true, null);
		ArenaBridgeGuidance.Remember(unit, start);
		ArenaDeploymentCollision.OnPlaced(unit);
		unit.gameObject.AddComponent<ArenaMysteriousBarrelsPop>().Begin(unit, building, outward);
	}
}

/// <summary>
/// Order 16000 runs these callbacks after scripts with a lower execution order.
/// </summary>
[DefaultExecutionOrder(16000)]
internal sealed class ArenaMysteriousBarrels : MonoBehaviour {
	Unit unit;
	ArenaMysteriousBarrelsVisual visual;
	ArenaMysteriousBarrelsRules.Progress progress;
	ArenaMysteriousBarrelsRules.DecayClock clock;
	/// <summary>
	/// sample marks unit copies and previews, which never decay or release barrels.
	/// </summary>
	bool initialized, sample, fixedHealth;
	float rate;
	double age;
	internal int Released {
		get { return progress?.Released ?? 0; }
	}

	/// <summary>
	/// Decides whether barrel logic runs. It never runs while loading, and under MelneRen.Selected
	/// it runs only while this scene's arena session plays spells. Otherwise it needs battle state,
	/// and in the unit creator it runs only while a unit is being tested.
	/// </summary>
	internal static bool Playing(GameObject ob) {
		if (!ob || MelneRen.Loading) {
			return false;
		}
		if (MelneRen.Selected) {
			var session=ArenaSession.Current;
			return session && session.gameObject.scene == ob.scene && session.SpellsPlaying;
		}
		var state=ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
		if (state == null || state.GameState != Landfall.TABS.GameState.GameState.BattleState) {
			return false;
		}
		return !(ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is UnitCreatorGameMode) || Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit;
	}

	void OnEnable() {
		// Re-enabling resets age and the barrel and decay state.
		initialized = false;
		age = 0.0;
		progress = new ArenaMysteriousBarrelsRules.Progress();
		clock = new ArenaMysteriousBarrelsRules.DecayClock();
	}

	void Start() {
		Initialize();
	}

	void Initialize() {
		unit = GetComponent<Unit>();
		visual = GetComponentInChildren<ArenaMysteriousBarrelsVisual>(true);
		if (!unit || !unit.data || unit.data.maxHealth <= 0f || !visual) {
			return;
		}
		sample = unit.isUnitCopy || ArenaPreviewNative.IsSample(unit) || ArenaPreviewNative.Spawning;
		// Decay defaults to 2 from the card stat, unless the building's movement entry overrides
		// both the rate and the mode.
		rate = ArenaCardStats.Get(unit.unitBlueprint, ArenaCardStat.HealthDecayPercent, 2f);
		fixedHealth = false;
		MelneRenLocal.BuildingMovement movement;
		if (MelneRenLocal.BuildingKinds.TryMovement(unit.unitBlueprint, out movement)) {
			rate = movement.DecayPerSecond;
			fixedHealth = movement.Mode == MelneRenLocal.DecayMode.FixedHealth;
		}
		initialized = true;
		if (!sample) {
			visual.Apply(0.0);
		}
	}

	bool Active() {
		if (!initialized) {
			Initialize();
		}
		return initialized && !sample && Playing(gameObject);
	}

	/// <summary>
	/// Releases the barrels whose thresholds the current health has crossed; lethal makes Observe
	/// see a health of 0.
	/// </summary>
	internal void HealthChanged(bool lethal=false) {
		if (!Active()) {
			return;
		}
		int before=progress.Released;
		int total=progress.Observe(lethal||unit.data.Dead ? 0f : unit.data.health,unit.data.maxHealth);
		// Observe returns the count of newly released barrels, and indices continue from the
		// earlier Released count. Example: before 2 and total 1 releases barrel 2.
		for (int i=before;i<before+total;i++) {
			ArenaMysteriousBarrelsBurst.Begin(visual.Barrel(i),i,unit.Team,GetComponent<ArenaPlaceableBuilding>()?.DamageBody);
			visual.HideBarrel(i);
			GetComponent<ArenaPlaceableBuilding>()?.RemoveBody(i);
		}
	}

	void FixedUpdate() {
		if (!Active()) {
			return;
		}
		// Checked before decay to catch outside damage, and again after decay.
		HealthChanged();
		if (unit.data.Dead) {
			return;
		}
		var deployment = GetComponent<ArenaUnitDeployment>();
		// Decay pauses while the deployment is waiting.
		if (deployment && deployment.Waiting) {
			return;
		}
		float step = Time.fixedDeltaTime;
		age += step;
		unit.data.health = clock.Advance(unit.data.health, unit.data.maxHealth, rate, fixedHealth, step);
		HealthChanged();
		// Decay that empties health kills the unit with no attacker.
		if (unit.data.health <= 0f) {
			unit.data.healthHandler.Die((Landfall.TABS.Unit)null);
		}
	}

	void LateUpdate() {
		// The visual keeps updating while not playing, using the last age.
		if (!initialized || sample || !unit || !unit.data) {
			return;
		}
		if (Playing(gameObject)) {
			HealthChanged();
		}
		if (!unit.data.Dead) {
			visual.Apply(age);
		}
	}
}

[HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
internal static class ArenaMysteriousBarrelsDamage {
	/// <summary>
	/// Any damage to a unit under this building re-checks barrel release straight away.
	/// </summary>
	static void Postfix(HealthHandler __instance) {
		__instance.GetComponentInParent<ArenaMysteriousBarrels>()?.HealthChanged();
	}
}

[HarmonyPatch(typeof(HealthHandler), "Die", new System.Type[]{typeof(Landfall.TABS.Unit)})]
internal static class ArenaMysteriousBarrelsDeath {
	// The prefix releases barrels before death handling when health is already 0 or below; the
	// postfix covers deaths that reach Dead with health still above 0.
	static void Prefix(HealthHandler __instance) {
		var unit=__instance.GetComponentInParent<Unit>();
		if (unit && unit.data && unit.data.health<=0f) {
			unit.GetComponent<ArenaMysteriousBarrels>()?.HealthChanged(true);
		}
	}

	static void Postfix(HealthHandler __instance) {
		var unit=__instance.GetComponentInParent<Unit>();
		if (unit && unit.data && unit.data.Dead) {
			unit.GetComponent<ArenaMysteriousBarrels>()?.HealthChanged(true);
		}
	}
}
