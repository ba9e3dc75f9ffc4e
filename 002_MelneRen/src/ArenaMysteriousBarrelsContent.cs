/*
 * Builds and animates the Mysterious Barrels building. ArenaMysteriousBarrelsUnits.Ensure clones
 * the Forge building's prefab and blueprint and swaps in the barrel model, bounds, icon and stats.
 * It then adds both to the content database's private lookup tables under fixed IDs, and
 * RegisterEditor offers the prefab as a unit-editor base. ArenaMysteriousBarrelsVisual poses the
 * model's nodes from the baked table in ArenaMysteriousBarrelsAssets, and its broken mask, set
 * through HideBarrel, keeps a burst barrel hidden on later frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

internal sealed class ArenaMysteriousBarrelsVisual : MonoBehaviour
{
	/// <summary>
	/// Node transforms in the order of the asset's node names; entry 0 is the root, and barrel k
	/// owns entries k + 1 and k + 4.
	/// </summary>
	internal Transform[] Nodes;
	/// <summary>
	/// Bit k set means barrel k has burst; Apply reads the mask so that animation cannot show that
	/// barrel again.
	/// </summary>
	private int broken;
	internal Transform Barrel(int index) { return Nodes[index + 1]; }
	/// <summary>
	/// Sets the barrel's bit and hides both of its nodes at once; for index 1 those are entries 2
	/// and 5.
	/// </summary>
	internal void HideBarrel(int index) { broken |= 1 << index; Nodes[index + 1].gameObject.SetActive(false); Nodes[index + 4].gameObject.SetActive(false); }
	/// <summary>
	/// Resolves every node by name under this object and throws if one is missing, so Apply never
	/// meets a null node; an array that is already filled with the right length is kept.
	/// </summary>
	private void Awake()
	{
		ArenaMysteriousBarrelsAssets.Ensure();
		var names = ArenaMysteriousBarrelsAssets.Data.nodes;
		if (Nodes != null && Nodes.Length == names.Length) return;
		Nodes = new Transform[names.Length];
		for (var i = 0; i < Nodes.Length; i++)
		{
			Nodes[i] = transform.Find(names[i]);
			if (!Nodes[i]) throw new InvalidDataException("Missing Mysterious Barrels animation node: " + names[i]);
		}
	}
	/// <summary>
	/// Samples the looping animation at the given time and blends each node between two
	/// neighbouring baked frames.
	/// </summary>
	internal void Apply(double seconds)
	{
		var data = ArenaMysteriousBarrelsAssets.Data;
		if (data == null || Nodes == null) return;
		var loop = seconds % data.loopSeconds;
		// The C# remainder keeps the dividend's sign, so with a 2-second loop, -0.5 s gives -0.5,
		// which becomes 1.5.
		if (loop < 0) loop += data.loopSeconds;
		var time = loop * data.fps;
		// Capped at frameCount - 2 so that index + 1 still names a stored frame.
		var index = Math.Min(data.frameCount - 2, (int)time);
		var alpha = (float)(time - index);
		// Poses are stored frame by frame, with node i of frame f at f * Nodes.Length + i.
		var first = index * Nodes.Length;
		var last = (index + 1) * Nodes.Length;
		var poses = ArenaMysteriousBarrelsAssets.Poses;
		for (var i = 0; i < Nodes.Length; i++)
		{
			var pose = poses[first + i]; var next = poses[last + i];
			var node = Nodes[i];
			node.localPosition = Vector3.Lerp(pose.Position, next.Position, alpha);
			node.localRotation = Quaternion.Slerp(pose.Rotation, next.Rotation, alpha);
			node.localScale = Vector3.Lerp(pose.Scale, next.Scale, alpha);
			// A node shows if either frame marks it visible. A non-root node i also needs bit (i -
			// 1) % 3 to be clear: % binds tighter than <<, so node 5 checks bit 1, the same bit as
			// node 2.
			var active = (pose.Visible > 0 || next.Visible > 0) && (i == 0 || (broken & 1 << (i - 1) % 3) == 0);
			if (node.gameObject.activeSelf != active) node.gameObject.SetActive(active);
		}
	}
}
internal static class ArenaMysteriousBarrelsContent
{
	private static bool preparing, ready;
	internal static void Ensure(ContentDatabase database) { }
}
internal static class ArenaMysteriousBarrelsUnits
{
	internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 129);
	internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 130);
	internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210513);
	internal static UnitBlueprint Blueprint;
	private static bool registering, failed;

	/// <summary>
	/// True when the blueprint's UnitBase prefab carries the ArenaMysteriousBarrels component; a
	/// null blueprint or prefab gives false.
	/// </summary>
	internal static bool Is(UnitBlueprint bp)
	{
		var prefab = bp ? bp.UnitBase : null;
		return prefab && prefab.GetComponent<ArenaMysteriousBarrels>();
	}

	/// <summary>
	/// Returns early until the Forge building exists. The registering flag blocks re-entry, and the
	/// failed flag stops retries after any exception.
	/// </summary>
	internal static void Ensure(ContentDatabase database)
	{
		if (Blueprint || registering || failed || !ArenaBuildingUnits.Forge || database?.LandfallContentDatabase == null) return;
		registering = true;
		GameObject storage = null;
		try
		{
			ArenaMysteriousBarrelsAssets.Ensure();
			var landfall = database.LandfallContentDatabase;
			var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(landfall);
			var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(landfall);
			var cache = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
			// All four tables are checked before anything is built, so a clash throws without
			// touching existing entries.
			if (bases.ContainsKey(BaseId) || blueprints.ContainsKey(TemplateId) || cache.ContainsKey(BaseId) || cache.ContainsKey(TemplateId)) throw new InvalidOperationException("Mysterious Barrels identity is occupied; existing content was preserved.");
			// The holder is inactive so the cloned prefab stays inactive in the hierarchy, and
			// DontDestroyOnLoad keeps it across scene loads.
			storage = new GameObject("Arena Mysterious Barrels prefab storage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
			var forgeBase = ArenaBuildingUnits.Forge;
			var prefab = UnityEngine.Object.Instantiate(forgeBase.UnitBase, storage.transform, false);
			prefab.name = "Mysterious Barrels (building)";
			var unit = prefab.GetComponent<Unit>();
			var placement = prefab.GetComponent<ArenaPlaceableBuilding>();
			// Destroy takes effect only at the end of the frame, so the old Forge visual is also
			// deactivated at once.
			if (placement.Visual) { placement.Visual.SetActive(false); UnityEngine.Object.Destroy(placement.Visual); }
			placement.Fire = null; placement.ChimneyRadius = 0f; placement.ChimneyPosition = Vector3.zero; placement.AllowAttack = false;
			placement.Visual = ArenaMysteriousBarrelsAssets.Model(prefab.transform);
			placement.LocalMin = ArenaMysteriousBarrelsAssets.Vector(ArenaMysteriousBarrelsAssets.Data.boundsMin);
			placement.LocalMax = ArenaMysteriousBarrelsAssets.Vector(ArenaMysteriousBarrelsAssets.Data.boundsMax);
			placement.AssetRevision = ArenaMysteriousBarrelsAssets.Revision;
			placement.LocalBodies = ArenaMysteriousBarrelsAssets.CollisionBodies;
			prefab.AddComponent<ArenaMysteriousBarrels>();
			var entity = unit.Entity.ShallowCopy(); entity.GUID = BaseId; entity.Name = prefab.name; entity.SetSpriteIcon(ArenaMysteriousBarrelsAssets.Icon);
			AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
			// The footprint spans the model bounds: min (-1, 0, -2) and max (1, 2, 2) give size
			// (2, 2, 4) and offset (0, 1, 0).
			var square = unit.PlacementSquare; AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, placement.LocalMax - placement.LocalMin); AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, (placement.LocalMin + placement.LocalMax) * .5f);
			AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square);
			AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaMysteriousBarrelsAssets.PlacementMesh);
			var copy = UnityEngine.Object.Instantiate(forgeBase); copy.name = "Mysterious Barrels";
			var cardEntity = forgeBase.Entity.ShallowCopy(); cardEntity.GUID = TemplateId; cardEntity.Name = copy.name; cardEntity.SetSpriteIcon(ArenaMysteriousBarrelsAssets.Icon);
			AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(copy, cardEntity);
			copy.UnitBase = prefab; copy.health = 200f; copy.customCost = 200; copy.useCustomCost = true;
			// Weapons, damage and movement are stripped so that the copy acts as a static
			// building.
			copy.fistRef = copy.LeftWeapon = copy.RightWeapon = null; copy.RightWeaponData = copy.LeftWeaponData = null; copy.leftProjectile = copy.rightProjectile = null;
			copy.damageMultiplier = 0f; copy.movementSpeedMuiltiplier = 0f; copy.sizeMultiplier = copy.minSizeRandom = copy.maxSizeRandom = 1f; copy.forceNoRandomSize = true;
			copy.UnitDescription = "Mysterious Barrels. Costs 2 gold; 200 HP shared by three barrels. Loses 2% maximum HP each active second. One barrel bursts and releases your custom Halfling at two-thirds health, one-third health and destruction. Fifty-second undamaged lifetime; healing cannot repeat a release.";
			copy.MovementComponents = new List<IMovementComponent> { new MelneRenLocal.BuildingMovement { DecayKind = 0, DecayPerSecond = 2f } };
			var values = new ArenaCardStats.Values(); values.Numbers[ArenaCardStat.HealthDecayPercent] = 2f; ArenaCardStats.Set(copy, values);
			unit.unitBlueprint = copy; ArenaBuildingUnits.Silence(copy); ArenaPlaceableBuilding.Freeze(prefab);
			// The tables are filled only after the prefab and blueprint are complete. Blueprint is
			// set after that, so later calls return early.
			bases.Add(BaseId, prefab); blueprints.Add(TemplateId, copy); cache.Add(BaseId, prefab); cache.Add(TemplateId, copy);
			Blueprint = copy;
			MelneRen.Instance.LogBuilding("Registered Mysterious Barrels: 2 gold, 200 shared HP, 2% max-health decay, three custom Halfling releases.", false);
		}
		catch (Exception ex) { failed = true; if (storage) UnityEngine.Object.Destroy(storage); MelneRen.Instance.LogBuilding("Mysterious Barrels registration failed: " + ex, true); }
		finally { registering = false; }
	}

	/// <summary>
	/// Appends the barrels once as a unit-editor base. It skips this when registration failed, when
	/// the editor has no bases, or when a base already uses this prefab. The new entry copies the
	/// first entry's restriction.
	/// </summary>
	internal static void RegisterEditor(Landfall.TABS.UnitEditor.UnitEditorManager editor)
	{
		Ensure(ContentDatabase.Instance());
		if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 || editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
		editor.UnitBases = editor.UnitBases.Concat(new[] { new Landfall.TABS.UnitEditor.UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint, BaseDisplayName = "Mysterious Barrels (building)", BaseIcon = ArenaMysteriousBarrelsAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
	}
}
