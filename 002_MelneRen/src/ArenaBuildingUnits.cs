/*
 * Ensure builds the three towers from the Club unit on the first content-database read that has
 * the Club loaded. It either registers all three or leaves the database tables as they were and
 * gives up for the session. It reads the database's private base, blueprint and asset dictionaries
 * by reflection and calls Build once per tower. Build loads the model, JSON metadata and PNG icon
 * from ArenaBuildingNames.AssetRoot() and returns the metadata for the attack components. Only
 * then are the tables filled and Forge, Bastion and Slingshot published, which RegisterEditor
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using MelneRenLocal;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Registers the arena's three tower buildings, the Squire Forge, the Bolt Bastion and the
/// Slingshot Tower, as unit bases and blueprints in the loaded content database. Each body is
/// cloned from the "Club" unit, its own renderers left as hidden proxies, with the building model
/// (Assets/Buildings/&lt;name&gt;.obj) as the Visual and its metadata (&lt;name&gt;.json) giving the
/// footprint, hurt-boxes, chimney, team recolours and the Bastion's and Slingshot's moving parts.
/// The Forge is also the template every other building card clones.
/// </summary>
internal static class ArenaBuildingUnits
{
    /// <summary>
    /// Each tower has two IDs: the first of a pair goes on the cloned base prefab's entity, the
    /// second on the blueprint. Ensure refuses to register if any of them, or the volley weapon's
    /// ID, is already in a database table.
    /// </summary>
    internal static readonly DatabaseID ForgeBaseId = new DatabaseID(1739210401, 101), ForgeId = new DatabaseID(1739210401, 102);
    internal static readonly DatabaseID BastionBaseId = new DatabaseID(1739210401, 103), BastionId = new DatabaseID(1739210401, 104);
    internal static readonly DatabaseID SlingshotBaseId = new DatabaseID(1739210401, 106), SlingshotId = new DatabaseID(1739210401, 107);
    // The game weapons the armed towers fire through: the Bastion's bolt and the Slingshot's stone.
    internal const string BastionWeapon = "Crossbow", SlingshotWeapon = "Boulder Throw";
    /// <summary>
    /// All three are assigned together, only at the end of a successful Ensure, so a non-null Forge
    /// means all three exist and are in the tables.
    /// </summary>
    internal static UnitBlueprint Forge, Bastion, Slingshot;
    /// <summary>Blue building materials and their red-team variants.</summary>
    internal static readonly Dictionary<Material, Material> RedMaterials = new Dictionary<Material, Material>();
    /// <summary>
    /// Textures, sprites and red materials made here; a failed registration destroys them all,
    /// while on success they are kept.
    /// </summary>
    private static readonly List<Object> owned = new List<Object>();
    /// <summary>
    /// registering makes a nested call return while Ensure is running; failed makes one failure
    /// final, so later reads never try again.
    /// </summary>
    private static bool registering, failed;
    /// <summary>
    /// Parent of every cloned body, and of the volley weapon; destroying it on failure takes all of
    /// them with it.
    /// </summary>
    private static GameObject storage;

    /// <summary>Metadata of one building model, read from its JSON file. Points are [x, y, z] in model space.</summary>
    internal sealed class BuildingAssetData
    {
        /// <summary>
        /// Points are read through Vector, which needs three entries. Build checks only the bounds
        /// up front, and the chimney and fire points where they are used; the attack components
        /// take the rest.
        /// </summary>
        public float[] boundsMin, boundsMax, chimneyPosition, firePosition;
        public float chimneyRadius;
        public Box[] bodies;
        public Recolour[] team;
        public float[] yawPosition, pitchPosition, winchPosition, muzzlePosition, boltDrawOffset;
        public float[] stringLeftDirection, stringRightDirection, stringLeftTip, stringRightTip;
        public Launcher[] slingshots;

        public sealed class Box { public float[] min, max; }
        public sealed class Recolour { public string material; public float[] red; }
        public sealed class Launcher { public float[] pivot, pouch, drawOffset; public Band[] bands; }
        public sealed class Band { public string role; public float[] tip, restDirection; }

        /// <summary>
        /// A null array throws NullReferenceException and one shorter than three throws
        /// IndexOutOfRangeException, which is why callers test Length first; entries past the third
        /// are ignored.
        /// </summary>
        internal static Vector3 Vector(float[] value) { return new Vector3(value[0], value[1], value[2]); }
    }

    /// <summary>
    /// A blueprint is a building when its base prefab carries ArenaPlaceableBuilding; Unity's
    /// implicit bool turns a missing component into false.
    /// </summary>
    internal static bool Is(UnitBlueprint bp) { return Body(bp); }
    /// <summary>True for a unit, or any part of one, that is a placed building.</summary>
    internal static bool Is(Component part) { return part && part.GetComponentInParent<ArenaPlaceableBuilding>(); }
    /// <summary>
    /// A null blueprint, or one without a base prefab, gives null rather than throwing.
    /// </summary>
    internal static ArenaPlaceableBuilding Body(UnitBlueprint bp) { return bp && bp.UnitBase ? bp.UnitBase.GetComponent<ArenaPlaceableBuilding>() : null; }

    /// <summary>0 for no building, 1 Forge, 2 Bastion, 3 Slingshot, 4 any other building base.</summary>
    internal static int Kind(UnitBlueprint bp)
    {
        if (!Body(bp)) return 0;
        GameObject prefab = bp.UnitBase;
        // Compares prefab identity, not names. Before registration all three fields are null, so
        // every building body gives 4 until Ensure succeeds.
        return Forge && prefab == Forge.UnitBase ? 1 : Bastion && prefab == Bastion.UnitBase ? 2 : Slingshot && prefab == Slingshot.UnitBase ? 3 : 4;
    }

    /// <summary>
    /// Gives "kind:revision", for example "2:" followed by the Bastion's hash, or "0:" for a unit
    /// that is not a building. The key changes whenever the kind or the JSON and OBJ bytes change.
    /// </summary>
    internal static string PreviewRevision(UnitBlueprint bp) { ArenaPlaceableBuilding body = Body(bp); return Kind(bp) + ":" + (body ? body.AssetRevision : ""); }

    /// <summary>Buildings and spells have no voice: the blueprint's vocal path is emptied.</summary>
    internal static void Silence(UnitBlueprint bp)
    {
        // A null blueprint is skipped.
        if (bp) bp.VocalPathData = new TFBGames.AudioPathData("", "", 1f, 1f);
    }

    internal static void Ensure(ContentDatabase database)
    {
        // Runs on every database read: once registered, or after one failure, it does nothing.
        if (Forge || registering || failed || !MelneRen.Instance || database?.LandfallContentDatabase == null) return;
        // Set before the try; the finally clears it on every exit, including the early return when
        // the Club is not loaded yet.
        registering = true;
        try
        {
            var content = database.LandfallContentDatabase;
            UnitBlueprint club = content.GetUnitBlueprints().FirstOrDefault(bp => bp && bp.name == "Club");
            // Without the Club the content is not loaded yet; a later read tries again.
            if (!club || !club.UnitBase) return;
            // Both weapons are looked up before anything is created, so a missing one throws while
            // there is nothing to destroy.
            GameObject bolt = NativeWeapon(content, BastionWeapon), stone = NativeWeapon(content, SlingshotWeapon);
            // These are the database's own private tables, so adding to them is what registers the
            // towers; the asset loader's table holds bases and blueprints side by side, keyed by
            // ID.
            var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(content);
            var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(content);
            var loaded = (Dictionary<DatabaseID, Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            DatabaseID[] ids = { ForgeBaseId, ForgeId, BastionBaseId, BastionId, SlingshotBaseId, SlingshotId, ArenaSlingshotWeapon.Id };
            // Throwing here, rather than returning, sets failed, so a clash is reported once and
            // never retried.
            if (ids.Any(id => bases.ContainsKey(id) || blueprints.ContainsKey(id) || loaded.ContainsKey(id)))
                throw new InvalidOperationException("Arena building identities are already registered.");
            // Inactive storage keeps the prefabs from running; it outlives scene loads.
            storage = new GameObject("Arena building prefab storage"); storage.SetActive(false); Object.DontDestroyOnLoad(storage);

            // Health, cost, decay per second and armed. Decay per second times lifetime gives 100
            // for each tower: 1 × 100 s for the Forge, 2.5 × 40 s for the other two. data and icon
            // are overwritten by each call, so each tower uses them before the next Build.
            UnitBlueprint forge = Build(club, "Squire Forge", "SquireForge", ForgeBaseId, ForgeId, 650f, 500, 1f, false, out BuildingAssetData data, out Sprite icon,
                "MelneRen building. Squire Forge: 650 HP, lasts 100 seconds. Its chimney smokes while it stands; it cannot attack.");
            UnitBlueprint bastion = Build(club, "Bolt Bastion", "BoltBastion", BastionBaseId, BastionId, 800f, 400, 2.5f, true, out data, out icon,
                "MelneRen building. Bolt Bastion: 800 HP, lasts 40 seconds. A turret that winds and fires heavy bolts at troops in range.");
            // Uses the Bastion's metadata just returned in data, and builds on its model.
            bastion.UnitBase.AddComponent<ArenaBastionAttack>().BuildHierarchy(Body(bastion).Visual, data);
            bastion.RightWeapon = bolt;
            UnitBlueprint slingshot = Build(club, "Slingshot Tower", "SlingshotTower", SlingshotBaseId, SlingshotId, 700f, 500, 2.5f, true, out data, out icon,
                "MelneRen building. Slingshot Tower: 700 HP, lasts 40 seconds. Three slingshots loose a volley of stones at troops in range.");
            // Checks the Slingshot metadata before the attack component is added, so bad launcher
            // data throws before any hierarchy is built.
            ArenaSlingshotAttack.Validate(data);
            slingshot.UnitBase.AddComponent<ArenaSlingshotAttack>().BuildHierarchy(Body(slingshot).Visual, data);
            // Created under storage, so a failure after this point destroys it too; it carries the
            // Slingshot's icon.
            GameObject volley = ArenaSlingshotWeapon.Create(stone, storage.transform, icon);
            slingshot.RightWeapon = volley;

            // Added last, after everything that could throw, so a failure leaves the tables as they were.
            foreach (var (id, bp) in new[] { (ForgeId, forge), (BastionId, bastion), (SlingshotId, slingshot) })
            {
                // The key is the base entity's GUID, which Build set to the tower's base ID, so
                // base and blueprint go in under their own IDs.
                DatabaseID baseId = bp.UnitBase.GetComponent<Unit>().Entity.GUID;
                bases.Add(baseId, bp.UnitBase); loaded.Add(baseId, bp.UnitBase); blueprints.Add(id, bp); loaded.Add(id, bp);
            }
            loaded.Add(ArenaSlingshotWeapon.Id, volley);
            // Published only after every table holds the towers, since Kind, RegisterEditor and
            // the guard at the top test these fields.
            Forge = forge; Bastion = bastion; Slingshot = slingshot;
            MelneRen.Instance.LogBuilding("Registered arena buildings: Squire Forge, Bolt Bastion and Slingshot Tower.");
        }
        catch (Exception error)
        {
            // Marks the session as failed before cleanup, so even a throw during cleanup cannot
            // lead to a retry.
            failed = true;
            if (storage) Object.Destroy(storage);
            // Destroys the textures, sprites and red materials made so far; the list and the red
            // map are then emptied so no destroyed material stays reachable.
            foreach (Object item in owned) if (item) Object.Destroy(item);
            owned.Clear(); RedMaterials.Clear();
            MelneRen.Instance.LogBuilding("Arena building registration failed: " + error, true);
        }
        finally { registering = false; }
    }

    /// <summary>Offers the three tower bases in the unit editor, each once, with the restriction of the editor's first base.</summary>
    internal static void RegisterEditor(UnitEditorManager editor)
    {
        // Triggers registration in case no database read has done so yet.
        Ensure(ContentDatabase.Instance());
        // Without registered towers, or with no existing base whose restriction can be copied from
        // index 0, nothing is added.
        if (!Forge || editor.UnitBases == null || editor.UnitBases.Length == 0) return;
        foreach (UnitBlueprint bp in new[] { Forge, Bastion, Slingshot })
            if (!editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == bp.UnitBase))
                editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = bp, BaseDisplayName = bp.UnitBase.name,
                    BaseIcon = bp.Entity.GetSpriteIcon(), UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }

    private static GameObject NativeWeapon(LandfallContentDatabase content, string name)
    {
        // Searches the right and left weapons of every loaded blueprint and takes the first prefab
        // with that exact name.
        GameObject weapon = content.GetUnitBlueprints().Where(bp => bp).SelectMany(bp => new[] { bp.RightWeapon, bp.LeftWeapon })
            .FirstOrDefault(item => item && item.name == name);
        return weapon ? weapon : throw new InvalidOperationException("The game weapon \"" + name + "\" is not loaded.");
    }

    private static UnitBlueprint Build(UnitBlueprint club, string name, string file, DatabaseID baseId, DatabaseID id, float health, int cost,
        float decayPercent, bool armed, out BuildingAssetData data, out Sprite icon, string description)
    {
        string root = ArenaBuildingNames.AssetRoot();
        // A missing file throws here, before any object is created for this tower.
        byte[] json = File.ReadAllBytes(Path.Combine(root, file + ".json")), model = File.ReadAllBytes(Path.Combine(root, file + ".obj"));
        data = JsonConvert.DeserializeObject<BuildingAssetData>(Encoding.UTF8.GetString(json));
        // Only the bounds are required: without both three-value arrays there is no footprint.
        if (data == null || data.boundsMin?.Length != 3 || data.boundsMax?.Length != 3)
            throw new InvalidDataException(name + " metadata has no bounds.");
        icon = Icon(Path.Combine(root, file + ".png"));

        // Cloned under the inactive storage object, so the copy of the Club never runs; its
        // transform is reset to identity under the parent.
        GameObject body = Object.Instantiate(club.UnitBase, storage.transform, false); body.name = name + " (building)";
        body.transform.localPosition = Vector3.zero; body.transform.localRotation = Quaternion.identity; body.transform.localScale = Vector3.one;
        Unit unit = body.GetComponent<Unit>();
        // Shallow copies keep the Club's own entities unchanged.
        DatabaseEntity entity = unit.Entity.ShallowCopy(); entity.GUID = baseId; entity.Name = body.name; entity.SetUnlockKey(""); entity.SetSpriteIcon(icon);
        // The entity field is private, so the new entity is set by reflection.
        AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
        // A disabled LODGroup no longer switches the Club's renderers on and off by distance.
        foreach (LODGroup lod in body.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        foreach (PlacementSpawnEffects effect in body.GetComponentsInChildren<PlacementSpawnEffects>(true)) effect.gameObject.SetActive(false);

        // The OBJ is parsed from its path; the bytes read above serve only the revision hash.
        GameObject visual = new Dummiesman.OBJLoader().Load(Path.Combine(root, file + ".obj"));
        visual.name = name + " model";
        // worldPositionStays is false, so the model keeps its model-space coordinates under the
        // body and the JSON points line up with it.
        visual.transform.SetParent(body.transform, false);
        Recolour(visual, data);
        var place = body.AddComponent<ArenaPlaceableBuilding>();
        place.Visual = visual; place.AllowAttack = armed;
        place.LocalMin = BuildingAssetData.Vector(data.boundsMin); place.LocalMax = BuildingAssetData.Vector(data.boundsMax);
        // Each box becomes Bounds around its midpoint. For example, min (-1, 0, -2) and max (1, 3,
        // 2) give centre (0, 1.5, 0) and size (2, 3, 4). Without boxes, LocalBodies stays null.
        place.LocalBodies = data.bodies?.Select(b => { Vector3 min = BuildingAssetData.Vector(b.min), max = BuildingAssetData.Vector(b.max); return new Bounds((min + max) * .5f, max - min); }).ToArray();
        // Hashes the JSON bytes followed by the OBJ bytes, so editing either file changes the
        // revision.
        place.AssetRevision = ArenaPreviewDisk.Hash(json.Concat(model).ToArray());
        // The chimney is set only with a three-value position and a positive radius; otherwise the
        // building keeps its defaults.
        if (data.chimneyPosition?.Length == 3 && data.chimneyRadius > 0f) { place.ChimneyPosition = BuildingAssetData.Vector(data.chimneyPosition); place.ChimneyRadius = data.chimneyRadius; }
        if (data.firePosition?.Length == 3)
        {
            // The forge's glow, put out by the building when it falls.
            Light fire = new GameObject(name + " fire").AddComponent<Light>();
            fire.transform.SetParent(visual.transform, false); fire.transform.localPosition = BuildingAssetData.Vector(data.firePosition);
            fire.type = LightType.Point; fire.color = new Color(1f, .55f, .2f); fire.range = 4f; fire.intensity = 2f;
            place.Fire = fire;
        }
        // The footprint is the bounds: size max - min, offset their midpoint.
        object square = unit.PlacementSquare;
        // For example, bounds (-2, 0, -3) to (2, 4, 3) give size (4, 4, 6) and offset (0, 2, 0).
        AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, place.LocalMax - place.LocalMin);
        AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, (place.LocalMin + place.LocalMax) * .5f);
        // square is boxed as object. If PlacementSquare is a value type, the writes above change
        // only that box, so storing it back is what reaches the unit.
        AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square);
        // Only the first model part that has a mesh becomes the placement mesh.
        MeshFilter shape = visual.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh);
        if (shape) AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, shape.sharedMesh);

        // The blueprint is a copy of the Club's, then given its own shallow-copied entity with the
        // blueprint ID.
        UnitBlueprint bp = Object.Instantiate(club); bp.name = name;
        DatabaseEntity bpEntity = club.Entity.ShallowCopy(); bpEntity.GUID = id; bpEntity.Name = name; bpEntity.SetUnlockKey(""); bpEntity.SetSpriteIcon(icon);
        AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(bp, bpEntity);
        bp.UnitBase = body;
        // No Club equipment, mount, riders or props; armed towers get their weapon afterwards.
        bp.fistRef = bp.LeftWeapon = bp.RightWeapon = null; bp.RightWeaponData = bp.LeftWeaponData = null; bp.leftProjectile = bp.rightProjectile = null; bp.Mount = null;
        bp.SetNoCustomRider(); AccessTools.Field(typeof(UnitBlueprint), "Riders").SetValue(bp, Array.Empty<UnitBlueprint>());
        bp.m_props = Array.Empty<GameObject>(); bp.m_propData = Array.Empty<PropItemData>(); bp.objectsToSpawnAsChildren = Array.Empty<GameObject>();
        // The unarmed Forge deals no damage. A speed multiplier of 0 keeps every tower in place,
        // and the custom cost replaces the Club's.
        bp.health = health; bp.customCost = cost; bp.useCustomCost = true; bp.damageMultiplier = armed ? 1f : 0f; bp.movementSpeedMuiltiplier = 0f;
        // Random sizing is off and size stays 1, so the footprint keeps the metadata's bounds.
        bp.sizeMultiplier = bp.minSizeRandom = bp.maxSizeRandom = 1f; bp.forceNoRandomSize = true;
        bp.UnitDescription = description;
        // The Club's movement is replaced by a single BuildingMovement that carries the decay
        // rate.
        bp.MovementComponents = new List<IMovementComponent> { new BuildingMovement { DecayKind = 0, DecayPerSecond = decayPercent } };
        // Freeze runs last, after the model, the placement data and the blueprint link are in
        // place.
        unit.unitBlueprint = bp; Silence(bp); ArenaPlaceableBuilding.Freeze(body);
        return bp;
    }

    // Named materials of the model get a red-team copy in the colour given.
    private static void Recolour(GameObject visual, BuildingAssetData data)
    {
        if (data.team == null) return;
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials)
            {
                // The first entry whose name is a prefix of the material name wins, compared
                // ordinally; it needs at least three colour values. A null entry name is replaced
                // by "\0" because StartsWith throws on null.
                var entry = data.team.FirstOrDefault(t => t != null && t.red?.Length >= 3 && material && material.name.StartsWith(t.material ?? "\0", StringComparison.Ordinal));
                // Shared materials appear on many renderers, so each gets one red copy only.
                if (entry == null || RedMaterials.ContainsKey(material)) continue;
                // HideAndDontSave keeps the copy out of the hierarchy and alive across scene
                // loads; Own lets a failure destroy it.
                var red = Own(new Material(material) { name = material.name + " (red)", hideFlags = HideFlags.HideAndDontSave });
                // A fourth value is alpha and defaults to 1: red [0.8, 0.1, 0.1] gives Color(0.8,
                // 0.1, 0.1, 1).
                red.color = new Color(entry.red[0], entry.red[1], entry.red[2], entry.red.Length > 3 ? entry.red[3] : 1f);
                RedMaterials.Add(material, red);
            }
    }

    private static Sprite Icon(string path)
    {
        // The 2×2 size is replaced by LoadImage, which resizes the texture to the PNG.
        var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileName(path), hideFlags = HideFlags.HideAndDontSave });
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) throw new InvalidDataException("Invalid building icon: " + path);
        // The sprite covers the whole image, with a centred pivot and 100 pixels per unit.
        return Own(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f));
    }

    /// <summary>
    /// Records a created object for destruction if registration fails, and returns it unchanged.
    /// </summary>
    private static T Own<T>(T value) where T : Object { owned.Add(value); return value; }
}
