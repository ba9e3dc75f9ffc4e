/*
 * Turns a unit into an aimed bolt thrower. BuildHierarchy sorts the visual's meshes onto yaw,
 * pitch, windlass and bowstring pivots by the suffix of each mesh name. Mount hides and freezes
 * the game's own weapons, parks them at the muzzle and listens to their attack and shoot events.
 * PrepareShot and Shot set the winding and unloaded flags, and LateUpdate reads them each frame to
 * draw the bolt back, reload it after release and apply recoil. LateUpdate also turns yaw and
 * pitch toward the target, and a Harmony postfix makes the unit's right-weapon position report the
 * muzzle. Aiming does nothing until BuildHierarchy has set Yaw and Pitch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with lower order values, so its
/// aim and weapon placement are applied later in the frame.
/// </summary>
[DefaultExecutionOrder(11000)]
internal sealed class ArenaBastionAttack : MonoBehaviour
{
    internal void BuildHierarchy(GameObject visual, ArenaBuildingUnits.BuildingAssetData data)
    {
        // Places a new pivot at a position given in the visual's local space, then reparents it
        // while keeping that world pose. Every data position is therefore relative to the visual,
        // even for nested pivots such as Pitch under Yaw.
        Transform Pivot(string name, Transform parent, float[] position)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(visual.transform, false);
            pivot.localPosition = ArenaBuildingUnits.BuildingAssetData.Vector(position);
            pivot.SetParent(parent, true);
            return pivot;
        }

        Yaw = Pivot("Bastion yaw", visual.transform, data.yawPosition);
        Pitch = Pivot("Bastion pitch", Yaw, data.pitchPosition);
        Winch = Pivot("Bastion windlass", Pitch, data.winchPosition);
        Muzzle = Pivot("Bastion muzzle", Pitch, data.muzzlePosition);
        BoltDrawOffset = ArenaBuildingUnits.BuildingAssetData.Vector(data.boltDrawOffset);
        LeftStringDirection = ArenaBuildingUnits.BuildingAssetData.Vector(data.stringLeftDirection);
        RightStringDirection = ArenaBuildingUnits.BuildingAssetData.Vector(data.stringRightDirection);
        LeftString = Pivot("Bastion left bowstring", Pitch, data.stringLeftTip);
        RightString = Pivot("Bastion right bowstring", Pitch, data.stringRightTip);
        // Each strand's local Z is pointed along its rest direction, so StringPose can stretch the
        // strand by scaling Z alone.
        LeftString.localRotation = Quaternion.LookRotation(LeftStringDirection, Vector3.up);
        RightString.localRotation = Quaternion.LookRotation(RightStringDirection, Vector3.up);
        // The rest rotation is kept so that the windlass spin in ApplyDraw is applied on top of it
        // and not instead of it.
        WinchRestRotation = Winch.localRotation;

        foreach (var mesh in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            // The text after the last underscore picks the pivot, so "Frame_Pitch" goes to Pitch;
            // a name with no underscore is compared whole, and meshes that match nothing stay
            // where they are.
            string part = mesh.name.Split('_').Last();
            Transform parent = null;
            if (part == "Yaw")
            {
                parent = Yaw;
            }
            else if (part == "Pitch")
            {
                parent = Pitch;
            }
            else if (part == "Winch")
            {
                parent = Winch;
            }
            else if (part == "Bolt")
            {
                // The bolt rides on the pitch pivot so it aims with the weapon. If several meshes
                // end in "Bolt", the last one found becomes LoadedBolt.
                parent = Pitch;
                LoadedBolt = mesh.gameObject;
            }
            else if (part == "StringLeft")
            {
                parent = LeftString;
            }
            else if (part == "StringRight")
            {
                parent = RightString;
            }

            if (parent)
            {
                mesh.transform.SetParent(parent, true);
            }
        }

        // Captured after reparenting, so the rest position is in Pitch space; ApplyDraw(0) then
        // shows everything undrawn.
        BoltRestPosition = LoadedBolt.transform.localPosition;
        ApplyDraw(0);
    }

    /// <summary>
    /// Null weapons and weapons already in the list are ignored, so mounting the same weapon twice
    /// adds no second set of listeners.
    /// </summary>
    internal void Mount(Weapon native)
    {
        if (!native || mounted.Contains(native))
        {
            return;
        }

        unit = GetComponent<Unit>();
        mounted.Add(native);
        native.connectedData = unit.data;
        native.transform.SetParent(transform, false);
        // The native weapon keeps running but is invisible and cannot collide; its bodies are
        // frozen so physics cannot pull it away from the muzzle.
        foreach (var renderer in native.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }

        foreach (var collider in native.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }

        foreach (var body in native.GetComponentsInChildren<Rigidbody>(true))
        {
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
        }

        var holdable = native.GetComponent<Holdable>();
        if (holdable)
        {
            holdable.holderData = unit.data;
            holdable.held = true;
            holdable.ignoreDissarm = true;
            holdable.enabled = false;
        }

        if (native is RangeWeapon ranged)
        {
            // Zeroing the shoot anchor makes shots start at the weapon's origin, which MoveWeapons
            // keeps on the muzzle.
            var anchor = ranged.GetComponentInChildren<ShootPosition>(true);
            if (anchor)
            {
                anchor.transform.localPosition = Vector3.zero;
                anchor.transform.localRotation = Quaternion.identity;
            }

            // The first ranged weapon mounted is tracked until an attack call on another weapon
            // replaces it in PrepareShot.
            if (!weapon)
            {
                weapon = ranged;
            }

            // The delegates are stored so that OnDestroy can remove exactly the listeners that
            // were added here.
            var binding = new Binding
            {
                Native = ranged,
                Prepare = () => PrepareShot(ranged),
                Release = () => Shot(ranged)
            };
            ranged.getAttackCallEvent.AddListener(binding.Prepare);
            ranged.shootEvent.AddListener(binding.Release);
            bindings.Add(binding);
        }

        MoveWeapons();
    }

    /// <summary>
    /// Runs on the weapon's attack call: that weapon becomes the tracked one, and winding starts
    /// from its current charge with the bolt shown.
    /// </summary>
    private void PrepareShot(RangeWeapon native)
    {
        // "!this" stops a listener from acting on a component that Unity has already destroyed.
        if (!this || !isActiveAndEnabled || !native)
        {
            return;
        }

        weapon = native;
        winding = true;
        unloaded = false;
        ArenaSightRange.NoteAttack(unit);
        ApplyDraw(ChargeProgress());
        if (LoadedBolt)
        {
            LoadedBolt.SetActive(true);
        }
    }

    /// <summary>
    /// Only a shot from the tracked weapon counts. It ends winding, starts the reload timer, sets
    /// recoil to 1, snaps the draw back and hides the bolt.
    /// </summary>
    private void Shot(RangeWeapon native)
    {
        if (!this || !isActiveAndEnabled || native != weapon)
        {
            return;
        }

        winding = false;
        unloaded = true;
        recoil = 1;
        releaseElapsed = 0;
        ApplyDraw(0);
        if (LoadedBolt)
        {
            LoadedBolt.SetActive(false);
        }
    }

    /// <summary>
    /// Reads the weapon's private spawn delay counter against spawnDelay. For example, a counter of
    /// 0.3 with a delay of 0.6 gives 0.5. With no weapon or no positive delay, the result is 1, a
    /// full draw.
    /// </summary>
    private float ChargeProgress()
    {
        if (!weapon || weapon.spawnDelay <= 0)
        {
            return 1;
        }

        return Mathf.Clamp01(delayCounter(weapon) / weapon.spawnDelay);
    }

    /// <summary>
    /// Progress 0 to 1 slides the bolt from rest by up to BoltDrawOffset and turns the windlass 720
    /// degrees per full draw, so 0.5 gives one full turn.
    /// </summary>
    private void ApplyDraw(float progress)
    {
        if (LoadedBolt)
        {
            LoadedBolt.transform.localPosition = BoltRestPosition + BoltDrawOffset * progress;
        }

        StringPose(LeftString, LeftStringDirection, progress);
        StringPose(RightString, RightStringDirection, progress);
        if (Winch)
        {
            Winch.localRotation = WinchRestRotation * Quaternion.Euler(progress * 720, 0, 0);
        }
    }

    /// <summary>
    /// The strand aims at its rest direction plus the scaled bolt offset and stretches by the ratio
    /// of lengths. For example, rest (1,0,0), offset (0,0,-1) and progress 1 give (1,0,-1), so Z is
    /// scaled by about 1.414.
    /// </summary>
    private void StringPose(Transform strand, Vector3 restDirection, float progress)
    {
        if (!strand)
        {
            return;
        }

        var direction = restDirection + BoltDrawOffset * progress;
        strand.localRotation = Quaternion.LookRotation(direction, Vector3.up);
        strand.localScale = new(1, 1, direction.magnitude / restDirection.magnitude);
    }

    /// <summary>
    /// Disabling resets to a loaded, undrawn bolt, so re-enabling starts ready to fire.
    /// </summary>
    private void OnDisable()
    {
        winding = unloaded = false;
        recoil = 0;
        releaseElapsed = 0;
        ApplyDraw(0);
        if (LoadedBolt)
        {
            LoadedBolt.SetActive(true);
        }
    }

    /// <summary>
    /// Listeners are removed only from weapons that still exist.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var binding in bindings)
        {
            if (binding.Native)
            {
                binding.Native.getAttackCallEvent.RemoveListener(binding.Prepare);
                binding.Native.shootEvent.RemoveListener(binding.Release);
            }
        }

        bindings.Clear();
    }

    private void MoveWeapons()
    {
        if (!Muzzle)
        {
            return;
        }

        foreach (var native in mounted)
        {
            if (native)
            {
                native.transform.SetPositionAndRotation(Muzzle.position, Muzzle.rotation);
            }
        }
    }

    private void LateUpdate()
    {
        // The unit is fetched here as well, because LateUpdate can run before Mount has ever set
        // it.
        if (!unit)
        {
            unit = GetComponent<Unit>();
        }

        if (!unit || !unit.data || unit.data.Dead || !Yaw || !Pitch)
        {
            return;
        }

        // Aiming needs a live target, no lightning block and no deployment in progress. Otherwise
        // the turret holds its pose while recoil and reload still advance.
        var mainTarget = unit.data.targetMainRig;
        if (mainTarget && unit.data.targetData && !unit.data.targetData.Dead && !ArenaLightningStatus.Blocks(unit) && !ArenaUnitDeployment.Deploying(unit))
        {
            // The direction is taken into the unit's local space from the pitch pivot. Pitch is
            // negated because a positive X rotation tips forward downward. For example, local
            // (0,1,1) gives yaw 0 and pitch -45, which is clamped to -25.
            var local = transform.InverseTransformDirection(mainTarget.position - Pitch.position);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            Yaw.localRotation = Quaternion.RotateTowards(Yaw.localRotation, Quaternion.Euler(0, yaw, 0), turnSpeed * Time.deltaTime);
            var targetPitch = Quaternion.Euler(Mathf.Clamp(pitch, minPitch, maxPitch), 0, 0);
            Pitch.localRotation = Quaternion.RotateTowards(Pitch.localRotation, targetPitch, trainSpeed * Time.deltaTime);
        }

        // Recoil decays from 1 to 0 in 0.2 s. While it is positive, it tips the pitch pivot
        // slightly upward each frame, on top of aiming.
        recoil = Mathf.MoveTowards(recoil, 0, Time.deltaTime * 5);
        if (recoil > 0)
        {
            Pitch.localRotation *= Quaternion.Euler(-recoil * 2 * Time.deltaTime, 0, 0);
        }

        if (winding && weapon)
        {
            ApplyDraw(ChargeProgress());
        }

        if (unloaded)
        {
            releaseElapsed += Time.deltaTime;
        }

        // Reloads once at least 0.12 s has passed since release and the weapon's cooldown counter
        // has reached half its cooldown. For example, a cooldown of 2 needs a counter of 1.
        if (unloaded && weapon && releaseElapsed >= 0.12f && weapon.internalCounter >= weapon.internalCooldown * 0.5f)
        {
            unloaded = false;
            ApplyDraw(0);
            if (LoadedBolt)
            {
                LoadedBolt.SetActive(true);
            }
        }

        MoveWeapons();
    }

    /// <summary>
    /// Turn and train speeds are in degrees per second, and the pitch limits are in degrees.
    /// </summary>
    private const float turnSpeed = 120, trainSpeed = 90, minPitch = -25, maxPitch = 35;
    /// <summary>
    /// Reads the RangeWeapon's private spawn delay counter through a Harmony field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<RangeWeapon, float> delayCounter =
        AccessTools.FieldRefAccess<RangeWeapon, float>("spawnDelayCounter");
    private readonly List<Weapon> mounted = [];
    private readonly List<Binding> bindings = [];

    public Transform Yaw, Pitch, Winch, Muzzle;
    public Transform LeftString, RightString;
    public GameObject LoadedBolt;
    public Vector3 BoltRestPosition;
    public Vector3 BoltDrawOffset;
    public Vector3 LeftStringDirection, RightStringDirection;
    public Quaternion WinchRestRotation;
    private Unit unit;
    private RangeWeapon weapon;
    private bool winding, unloaded;
    private float releaseElapsed, recoil;

    private sealed class Binding
    {
        internal RangeWeapon Native;
        internal UnityAction Prepare, Release;
    }
}

[HarmonyPatch(typeof(UnitAPI), "GetRightWeaponPosition")]
internal static class ArenaBuildingMuzzlePatch
{
    /// <summary>
    /// When the unit carries this turret with a muzzle, callers asking for the right weapon
    /// position get the muzzle position instead.
    /// </summary>
    private static void Postfix(UnitAPI __instance, ref Vector3 __result)
    {
        var turret = __instance.GetComponent<ArenaBastionAttack>();
        if (turret && turret.Muzzle)
        {
            __result = turret.Muzzle.position;
        }
    }
}
