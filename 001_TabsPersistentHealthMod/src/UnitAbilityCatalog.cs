/*
 * Lists the tunable settings of a unit's ability prefab as WeaponParameter entries, each keyed by
 * a component path and bound to a live field or holding a fixed default. Build calls Scan, which
 * walks every component under the root. Scan matches components against the static Spec table and
 * adds hand-made entries for several component types. It then recurses into referenced assets, up
 * to three levels deep, while a per-branch set of instance IDs stops cycles. Build then keeps the
 * first entry for each key and merges identical-looking entries into one with linked keys. Labels
 * that still clash get numbered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.AI;
using Landfall.TABS;
using TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitAbilityCatalog
    {
        /// <summary>
        /// Spec table filled once by the static constructor. Scan matches each entry against a
        /// component's runtime type name and every base type below MonoBehaviour, so one entry also
        /// covers subclasses.
        /// </summary>
        private static readonly List<Spec> Fields = new List<Spec>();

        /// <summary>
        /// Registers every reflected ability field. Arguments left out fall back to Add's defaults:
        /// min 0, max 100000, step 0.1.
        /// </summary>
        static UnitAbilityCatalog()
        {
            // Local aliases for the enum values. Firing, Projectiles and Handling are shown as
            // TIMING, SPAWNING and MOVEMENT by CategoryName.
            var combat = WeaponCategory.Combat;
            var timing = WeaponCategory.Firing;
            var spawning = WeaponCategory.Projectiles;
            var effects = WeaponCategory.Effects;
            var movement = WeaponCategory.Handling;
            Add("ConditionalEvent", "controllableByPlayer", "Use while possessing", "Allow the ability's normal possession input.", timing);
            Add("ConditionalEvent", "isStunnable", "Interruptible", "Allow other ability events to temporarily interrupt this ability.", timing);
            // Passing only a minimum keeps the default max and step. For example, the block
            // recharge entry below gets min 0.01, max 100000 and step 0.1.
            Add("DodgeMove", "forceMultiplier", "Movement strength", "Scale the force of this dodge, jump or charge.", movement, -1000f, 1000f, .1f);
            Add("DodgeMove", "animationSpeed", "Movement speed", "Playback speed of the movement; higher values finish sooner.", movement, .01f, 100f, .1f);
            Add("DodgeMove", "animationSpeedWhenPositiveCurve", "Forward movement speed", "Playback speed during the positive part of the movement.", movement, .01f, 100f, .1f);
            Add("DodgeMove", "divideForceByMass", "Weight affects movement", "Use the native mass adjustment for the movement force.", movement);
            Add("BlockMove", "projectilesPerBlock", "Projectiles per block", "Maximum projectiles deflected in one block.", combat, 1f, 1000f, 1f);
            Add("BlockMove", "blockPower", "Block power", "Power available to stop or deflect incoming projectiles.", combat);
            Add("BlockMove", "blockAngle", "Block angle", "Allowed incoming angle, in degrees.", combat, 0f, 360f, 5f);
            Add("BlockMove", "blockMoveImpulse", "Block movement force", "Impulse applied to the blocking body part.", movement);
            Add("BlockMove", "reflect", "Reflect projectiles", "Redirect projectiles instead of only stopping them.", combat);
            Add("BlockMove", "destoryProjectile", "Destroy blocked projectiles", "Remove projectiles that this block catches.", combat);
            Add("BlockMove", "goodReflectChance", "Accurate reflection chance", "Chance from 0 to 1 of reflecting toward the attacker.", combat, 0f, 1f, .05f);
            Add("BlockMoveHealth", "maxHealth", "Block durability", "Damage the block can absorb before it needs to recharge.", combat, 1f, 100000f, .1f);
            Add("BlockMoveHealth", "rechargeTime", "Block recharge", "Seconds needed to restore the block.", timing, .01f);
            Add("Parry", "parryPower", "Parry power", "Strength used to overpower the incoming melee attack.", combat);
            Add("Parry", "force", "Parry force", "Force applied to the attacking weapon.", combat);
            Add("Riposte", "secondsTilAttack", "Counterattack delay", "Seconds before the riposte attack.", timing);
            Add("SpinToWinBehaviour", "spinForce", "Spin strength", "Turning force while the spin ability is active.", movement);
            Add("SpinToWinBehaviour", "timeToReachFullSpin", "Spin acceleration time", "Seconds to reach full spin strength.", timing, .01f);
            Add("Wings", "flightForce", "Flight lift", "Upward force used to maintain flight.", movement);
            Add("Wings", "heightVariance", "Height variation", "Variation in flying height between units.", movement);
            Add("Wings", "variationSpeed", "Flight variation speed", "How quickly the flying height varies.", movement);
            Add("Wings", "rotationTorque", "Flight turning strength", "Turning force applied during flight.", movement);
            Add("BalloonBackPack", "willFlyFor", "Flight duration", "Seconds the backpack remains airborne.", timing, .05f);
            Add("BalloonBackPack", "force", "Balloon lift", "Upward force from the backpack.", movement);
            Add("BalloonBackPack", "meteorChance", "Meteor dive chance", "Chance from 0 to 1 of the native meteor dive.", movement, 0f, 1f, .05f);
            Add("SpawnObject", "numberToSpawn", "Objects per activation", "Number of shots or objects created by this emitter.", spawning, 1f, 1000f, 1f);
            Add("SpawnObject", "spread", "Shot spread", "Lower values make the ability's shots more accurate.", spawning);
            Add("SpawnObject", "timeBetweenSpawns", "Time between shots", "Seconds between objects in one activation.", timing, .005f);
            Add("SpawnObject", "waitBeforeFirstSpawn", "Delay first shot", "Wait one shot interval before the first object spawns.", timing);
            Add("SpawnObject", "spawnIfUnitDead", "Continue after death", "Let an already started activation finish after its unit dies.", spawning);
            Add("UnitSpawner", "amountToSpawn", "Units per activation", "Number of units created by this summoning ability.", spawning, 1f, 100f, 1f);
            Add("UnitSpawner", "spawnDelay", "Summon delay", "Seconds before the summoned unit appears.", timing);
            Add("UnitSpawner", "unitInvincibleFor", "Summon protection time", "Seconds of protection after the summoned unit appears.", effects);
            Add("UnitSpawner", "addRemoveAfterSecons", "Limit summon lifetime", "Remove summoned units after their configured lifetime.", spawning);
            Add("UnitSpawner", "time", "Summon lifetime", "Seconds before removing a summon when its lifetime limit is enabled.", spawning, .05f);
            Add("UnitDontWalkFor", "time", "Stop walking time", "Seconds this ability stops units from walking.", effects);
            Add("UnitDontFallForSeconds", "seconds", "Fall protection time", "Seconds the unit stays upright instead of falling over.", timing);
            Add("FreezeBody", "freezePosisiton", "Freeze in place", "Lock the body position while frozen.", effects);
            Add("FreezeBody", "freezeRotation", "Freeze rotation", "Lock rotation instead; this replaces the position lock.", effects);
            Add("DelayEvent", "delay", "Activation delay", "Seconds before this ability event runs.", timing);
            Add("DelayEvent", "randomDelay", "Delay variation", "Additional random delay for the event.", timing);
            Add("CountEvent", "seconds", "Repeat interval", "Seconds between repeated events.", timing, .005f);
            Add("CountEvent", "randomMin", "Minimum repeat interval", "Shortest randomized interval between events.", timing, .005f);
            Add("CountEvent", "randomMax", "Maximum repeat interval", "Longest randomized interval between events.", timing, .005f);
            Add("CountEvent", "failChance", "Skip chance", "Chance from 0 to 1 of skipping a repeated event.", timing, 0f, 1f, .05f);
            Add("Counter", "cooldown", "Event cooldown", "Seconds between activations of this counter.", timing, .005f);
            Add("Counter", "extraRandomCooldown", "Cooldown variation", "Additional randomized seconds between activations.", timing);
            // A negative minimum lets damage be set below zero. The private Add also turns fields
            // whose current damage is negative into a healing entry.
            Add("Explosion", "damage", "Area damage", "Base damage dealt by this area effect. Negative values heal.", combat, -100000f);
            Add("Explosion", "percentDamage", "Health-based damage", "Native damage fraction based on the target's health.", combat, 0f, 100f, .1f);
            Add("Explosion", "radius", "Effect radius", "Radius in metres. The effect's graphics and radius growth scale down or up with this value. Shared graphics follow the first edited area radius.", combat, .01f, 1000f, .1f);
            Add("Explosion", "force", "Area knockback", "Force applied by the area effect.", combat, -100000f);
            Add("Explosion", "stopAttacksFor", "Attack interruption", "Seconds the area effect prevents the target from attacking.", effects);
            Add("Explosion", "ignoreTeamMates", "Protect allies", "Exclude teammates from this area effect.", effects);
            Add("VapireBite", "damage", "Bite damage", "Damage dealt by each bite. Negative values reverse the damage.", combat, -100000f);
            Add("VapireBite", "bites", "Bites per attack", "Number of bites in one activation.", combat, 1f, 1000f, 1f);
            Add("VapireBite", "rate", "Time between bites", "Seconds between bites.", timing, .01f);
            Add("VapireBite", "dist", "Bite reach", "Maximum distance from the vampire's head to its target.", combat, .01f, 100f, .1f);
            Add("FearEffect", "multiplier", "Fear strength", "Strength of the frightened unit's retreat response.", effects);
            Add("FearEffect", "force", "Fear movement force", "Force used to move the frightened unit away.", effects);
            Add("SetAttackSpeed", "attackSpeedMultiplier", "Attack speed bonus", "Added to the unit's attack-speed multiplier while this buff is active.", effects, -1000f, 1000f);
            Add("AddMeleeCopy", "triggerChance", "Copy chance", "Chance from 0 to 1 of creating a copy on attack.", spawning, 0f, 1f, .05f);
            Add("DarkPHand", "throwDmg", "Throw damage", "Damage dealt by the dark hand's throw. Negative values heal.", combat, -100000f);
            Add("DarkPHand", "throwForce", "Throw force", "Force used to throw a grabbed target.", movement);
            Add("DarkPHand", "throwForceBluntProj", "Projectile throw force", "Force used to throw back a caught blunt projectile.", movement);
            Add("DarkPHand", "upForce", "Grab lift", "Upward force while lifting a grabbed target.", movement);
            Add("DarkPHand", "exploDelay", "Grab explosion delay", "Delay before the dark hand's explosion.", timing);
            Add("SpookySwords", "followSpeed", "Sword follow speed", "How quickly hovering swords return to their positions.", movement);
            Add("SpookySwords", "throwSpeed", "Sword launch speed", "Speed of the launched swords.", movement);
            Add("SpookySwords", "attackRate", "Sword attack interval", "Seconds between sword attacks before attack-speed scaling.", timing, .01f);
            Add("GravityField", "drag", "Pull resistance", "Drag applied to caught units.", effects);
            Add("GravityField", "force", "Pull strength", "Force drawing units toward the gravity field.", effects, -100000f);
            Add("GravityField", "upMulti", "Upward pull multiplier", "Vertical weighting of the gravity pull.", effects, -1000f, 1000f);
            Add("ProjectileGravityField", "dragToAdd", "Projectile slowing", "Extra drag applied to affected projectiles.", effects);
            Add("ProjectileGravityField", "rotAmount", "Projectile deflection", "How strongly the field redirects projectiles.", effects);
            Add("StormCloud", "radius", "Lightning hit radius", "Radius used to find lightning targets.", combat, .01f, 1000f, .1f);
            Add("StormCloud", "interval", "Lightning interval", "Seconds between lightning strikes.", timing, .01f);
            Add("StormCloud", "cloudRadius", "Storm coverage", "Radius covered by the cloud's random strikes. Cloud graphics resize with the coverage.", combat, .01f, 1000f, .1f);
            Add("StormCloud", "stormHeight", "Storm height", "Height of the cloud above the strike position.", movement);
            Add("ProjectileHit", "damage", "Projectile damage", "Damage dealt by an ability projectile. Negative values heal.", combat, -100000f);
            Add("ProjectileHit", "force", "Projectile knockback", "Force delivered by an ability projectile.", combat, -100000f);
            Add("ProjectileHit", "allowedHits", "Projectile hit count", "Hits allowed before the projectile expires.", spawning, 1f, 1000f, 1f);
            // The member string is passed unchanged to UnitWeaponCatalog.Bind, including the
            // dotted part after the field name.
            Add("MoveTransform", "selfImpulse.z", "Projectile speed", "Forward launch speed of this ability's projectile.", spawning, -100000f);
            Add("MoveTransform", "worldImpulse.y", "Upward launch speed", "Additional launch speed in world space.", spawning, -100000f);
            Add("MoveTransform", "gravity", "Projectile gravity", "Gravity applied to the ability's projectile.", spawning, -10000f, 10000f);
            Add("MoveTransform", "drag", "Projectile drag", "Resistance applied while the projectile travels.", spawning);
            Add("CollisionWeapon", "damage", "Contact damage", "Damage caused by an ability's collision attack. Negative values heal.", combat, -100000f);
            Add("CollisionWeapon", "cooldown", "Contact hit interval", "Seconds between collision hits.", timing, .005f);
            Add("CollisionWeapon", "onImpactForce", "Contact knockback", "Additional force applied on collision.", combat, -100000f);
            Add("DamageOverTimeEffect", "damagePerStack", "Damage per stack", "Damage added by each application of this effect. Negative values heal over time.", effects, -100000f);
            Add("DamageOverTimeEffect", "effectDuration", "Damage effect duration", "Number of native effect cycles. Increasing this extends the effect and can increase total damage or healing.", effects, .01f);
            Add("DamageOverTimeEffect", "forcePerStack", "Knockback per stack", "Force added by each damage-effect stack.", effects, -100000f);
            Add("StunEffect", "damage", "Stun damage", "Damage dealt by the stun effect. Negative values heal.", effects, -100000f);
            Add("StunEffect", "stunTime", "Stun duration", "Seconds the target remains stunned.", effects);
            Add("StunEffect", "stunDelay", "Stun delay", "Seconds before the stun takes effect.", timing);
            Add("StunEffect", "force", "Stun knockback", "Force delivered with the stun.", effects, -100000f);
            Add("StunEffect", "forceUp", "Stun upward force", "Additional vertical knockback.", effects, -100000f);
            Add("Effect_IceArrow", "effectAmount", "Freeze strength", "Freezing added by each application.", effects);
            Add("Effect_IceArrow", "dragPerAmount", "Freeze slowing", "Drag added per unit of freezing.", effects);
            Add("Effect_IceArrow", "removeDragSpeed", "Freeze recovery", "How quickly the target recovers from freezing.", effects, .01f);
            // These specs bind to MeleeWeaponCopySelf fields. AddMeleeCopy components get
            // fixed-default entries with the same labels from Scan instead.
            Add("MeleeWeaponCopySelf", "copyDuration", "Copy lifetime", "Seconds each copy remains alive.", spawning, .05f);
            Add("MeleeWeaponCopySelf", "copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a summoned copy makes another copy.", spawning, 0f, 1f, .05f);
        }

        /// <summary>
        /// One row of the reflection table. Type is compared with Type.Name, so namespaces are
        /// ignored.
        /// </summary>
        private sealed class Spec
        {
            internal string Type;
            internal string Member;
            internal string Label;
            internal string Hint;
            internal WeaponCategory Category;
            internal float Min;
            internal float Max;
            internal float Step;
        }

        /// <summary>
        /// Used only while the table is being built. The list is not locked, so it is filled from
        /// the static constructor only.
        /// </summary>
        internal static void Add(string type, string member, string label, string hint, WeaponCategory category,
            float min = 0f, float max = 100000f, float step = .1f)
        {
            Fields.Add(new Spec { Type = type, Member = member, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step });
        }

        /// <summary>
        /// The three remapped categories get their ability-specific names. Any other category
        /// prints its enum name in upper case, so Combat becomes COMBAT.
        /// </summary>
        internal static string CategoryName(WeaponCategory category)
        {
            return category == WeaponCategory.Firing ? "TIMING"
                : category == WeaponCategory.Projectiles ? "SPAWNING"
                : category == WeaponCategory.Handling ? "MOVEMENT"
                : category.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Entry point for an ability root. It returns the merged, uniquely labelled list the
        /// caller shows.
        /// </summary>
        internal static List<WeaponParameter> Build(GameObject root)
        {
            // Spawner abilities use their own catalog. Nothing from the generic scan is mixed in
            // for them.
            if (root != null && root.GetComponent<SpawnerAbilityBehaviour>() != null)
                return SpawnerAbilityCatalog.Build();
            // The first GroupBy drops repeated keys and keeps the earliest, which can occur when a
            // subclass and its base type both match a spec with the same member. The second
            // grouping calls Read on every entry, so values are read at build time. An entry
            // without Read counts as 0.
            var results = Scan(root, "a", true).GroupBy(parameter => parameter.Key).Select(group => group.First())
                .GroupBy(parameter => new { parameter.Label, parameter.Category, parameter.Kind, Current = parameter.Read == null ? 0f : parameter.Read(), parameter.Min, parameter.Max })
                .Select(group => {
                    var first = group.First();
                    var matching = group.ToArray();
                    // Every key in the group is recorded on the survivor, so one edit can be
                    // applied to all matching parts.
                    first.LinkedKeys = matching.Select(part => part.Key).ToArray();
                    // Example: two Explosion components that both read 50 with the same limits
                    // merge into one "Area damage" entry whose hint ends "Shared by 2 matching
                    // parts."
                    if (matching.Length > 1) first.Hint = first.Hint + " Shared by " + matching.Length + " matching parts.";
                    return first;
                }).ToList();
            // Entries that share a label but differ in value, kind or limits stay separate. For
            // example, explosions reading 50 and 30 become "Area damage (1)" and "Area damage
            // (2)", numbered in list order.
            foreach (var duplicates in results.GroupBy(parameter => parameter.Label).Where(group => group.Count() > 1))
            {
                var number = 0;
                foreach (var value in duplicates) value.Label = value.Label + " (" + ++number + ")";
            }
            return results;
        }

        /// <summary>
        /// Depth-first scan of one prefab. The prefix starts as "a", and each nested asset uses its
        /// reference key as the prefix, so a key looks like "a:path/objectToSpawn:path/radius".
        /// Only when references is true does the scan follow referenced assets.
        /// </summary>
        internal static List<WeaponParameter> Scan(GameObject root, string prefix, bool references = false, int depth = 0, HashSet<int> ancestors = null)
        {
            var result = new List<WeaponParameter>();
            // Depth 0 is the root, so at most three levels of nested assets are scanned before
            // recursion stops with an empty list.
            if (root == null || depth > 3) return result;
            // Root-level statistics are appended before the cycle check. A root that was already
            // visited in this branch still contributes them.
            TechnicalAbilityStats.Root(result, root, prefix);
            // The set is copied rather than shared. Sibling branches may each scan the same asset,
            // but no branch can loop back into one of its own ancestors.
            ancestors = ancestors == null ? new HashSet<int>() : new HashSet<int>(ancestors);
            if (!ancestors.Add(root.GetInstanceID())) return result;
            // When the personal teleport override handles a native assassin poof, the root's event
            // components are skipped below so their settings are not offered alongside the
            // override's.
            var poof = root.GetComponent<AssassinPoofEffect>();
            var personalPoof = AssassinPoofCompatibility.PersonalOverrideEnabled
                && AssassinPoofCompatibility.IsNativeAssassinPoof(poof);
            // Inactive objects are included so that disabled parts of the prefab are listed too.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                // Null entries come from missing scripts. Components under a template marker are
                // skipped here because References scans those subtrees as separate assets.
                if (component == null || component is TFBGames.SyncProjectileEffect || InsideTemplate(root.transform, component.transform)) continue;
                if (personalPoof && (component is ConditionalEvent || component is DelayEvent)) continue;
                // The path is unique per component within the root and becomes the prefix of every
                // key for that component.
                var path = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component);
                TechnicalAbilityStats.Component(result, component, path);
                // The walk climbs base types and stops at MonoBehaviour. A component that derives
                // from a listed type also receives that type's fields.
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var spec in Fields.Where(spec => spec.Type == type.Name))
                    {
                        // Only the timer mode in use is shown. With useRandom set, the fixed
                        // "seconds" is hidden; without it, randomMin and randomMax are hidden.
                        if (component is CountEvent count && ((spec.Member == "seconds" && count.useRandom)
                            || ((spec.Member == "randomMin" || spec.Member == "randomMax") && !count.useRandom))) continue;
                        Add(result, component, spec.Member, path + "/" + spec.Member, spec.Label, spec.Hint, spec.Category, spec.Min, spec.Max, spec.Step);
                    }
                }
                if (component is ConditionalEvent owner) Conditions(result, owner, path);
                // The default is 100 on a 0 to 100 scale in steps of 5. Like every Custom entry it
                // has no Write delegate, so it sets no component field.
                if (component is DodgeMove dodge && HeadbuttMotionState.Supports(dodge))
                    Custom(result, path + "/headbuttAccuracy", "Headbutt accuracy", "Aim assistance from 0 to 100: track and lead the target during the strike. Physical contact is still required.", WeaponCategory.Handling, 100f, 0f, 100f, 5f);
                // Offered only when the curve has keys. The entry is a multiplier on the captured
                // curve, not on a stored number.
                if (component is Wings wings && wings.flightCurve != null && wings.flightCurve.length > 0)
                    CurveMultiplier(result, wings, "flightCurve", path + "/flightHeight", "Flight height", "Multiplier relative to the ability's normal flying height.", WeaponCategory.Handling);
                if (component is AddMeleeCopy)
                {
                    // Fixed defaults: a 3 second lifetime and a 0 chance of a copy making another
                    // copy.
                    Custom(result, path + "/copyDuration", "Copy lifetime", "Seconds each copy remains alive.", WeaponCategory.Projectiles, 3f, .05f, 3600f, .1f);
                    Custom(result, path + "/copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a copy makes another copy.", WeaponCategory.Projectiles, 0f, 0f, 1f, .05f);
                }
                // Reaper arms get four fixed-default entries: reach 5, health limit 250, damage
                // 1000 per tick and a 10 second recharge.
                if (component is ReaperWings)
                {
                    Custom(result, path + "/grabRange", "Grab reach", "Maximum distance at which an arm can grab its target.", WeaponCategory.Combat, 5f, .1f, 100f, .1f);
                    Custom(result, path + "/targetHealthLimit", "Maximum target health", "Only grab targets whose maximum health is at or below this limit.", WeaponCategory.Combat, 250f, 1f, 100000f, 25f);
                    Custom(result, path + "/grabDamage", "Grab damage", "Damage applied on each physics tick while the arm holds a living target. Negative values heal.", WeaponCategory.Combat, 1000f, -100000f, 100000f, 25f);
                    Custom(result, path + "/armCooldown", "Arm recharge", "Seconds before the same arm can grab again.", WeaponCategory.Firing, 10f, .05f, 3600f, .25f);
                }
                // The protection time uses its sign as an on/off flag, so it needs the paired
                // entries built in Protection.
                if (component is UnitDontTakeDamageForSeconds protection) Protection(result, protection, path);
                if (component is FearEffect)
                    Custom(result, path + "/fearDuration", "Fear duration", "Seconds of the native retreat effect.", WeaponCategory.Effects, 3.5f, .05f, 3600f, .25f);
                if (component is AssassinPoofEffect assassinPoof)
                {
                    var personalPlacement = AssassinPoofCompatibility.PersonalOverrideEnabled
                        && AssassinPoofCompatibility.IsNativeAssassinPoof(assassinPoof);
                    // The default delay is 0.28 seconds when the personal placement override
                    // applies and 1 second otherwise.
                    Custom(result, path + "/activationDelay", "Teleport activation delay", "Seconds before the automatic teleport; the ability remains a single use.", WeaponCategory.Firing, personalPlacement ? .28f : 1f, 0f, 3600f, .05f);
                    // With the override, only fixed-default placement entries are listed.
                    // Otherwise the native teleport fields are bound directly.
                    if (personalPlacement)
                    {
                        Custom(result, path + "/moveDelay", "Poof delay", "Seconds between the visual poof and the teleport.", WeaponCategory.Firing, .015f, 0f, 60f, .005f);
                        Custom(result, path + "/distanceFromUnit", "Landing distance", "Preferred minimum distance from the target; body clearance still applies.", WeaponCategory.Handling, 2f, 0f, 100f, .25f);
                        Custom(result, path + "/searchWidth", "Landing spread", "Width of the normal search around the target. A wider fallback checks cramped areas.", WeaponCategory.Handling, 3.5f, 0f, 100f, .25f);
                        Custom(result, path + "/backlinePercent", "Backline target pool", "Prefer a random target from this percentage of the furthest enemies.", WeaponCategory.Combat, 40f, 1f, 100f, 5f);
                    }
                    else
                    {
                        Add(result, assassinPoof, "moveDelay", path + "/moveDelay", "Poof delay", "Seconds between the poof and the teleport.", WeaponCategory.Firing, 0f, 60f, .01f);
                        Add(result, assassinPoof, "distanceFromUnit", path + "/distanceFromUnit", "Landing distance", "Distance past the chosen target.", WeaponCategory.Handling, 0f, 100f);
                        Add(result, assassinPoof, "distanceAboveUnit", path + "/distanceAboveUnit", "Landing height", "Vertical offset above the target.", WeaponCategory.Handling, 0f, 100f);
                        // A Choice field gets its maximum from its option count in the private
                        // Add, so the 100000 default does not apply here.
                        Add(result, assassinPoof, "unitTarget", path + "/unitTarget", "Teleport target", "Choose the closest or furthest enemy.", WeaponCategory.Combat);
                        Add(result, assassinPoof, "useRandom", path + "/useRandom", "Randomize target", "Allow the native teleport to vary its target.", WeaponCategory.Combat);
                    }
                }
            }
            // Nested assets are scanned with references on, so their own references are followed
            // until depth 3 or a cycle stops them.
            if (references)
                foreach (var reference in References(root, prefix))
                    result.AddRange(Scan(reference.Asset, reference.Key, true, depth + 1, ancestors));
            return result;
        }

        /// <summary>
        /// Adds three entries for one protection component, built around a sign convention: a
        /// negative seconds value means immunity is off, and the magnitude keeps the duration.
        /// </summary>
        private static void Protection(List<WeaponParameter> result, UnitDontTakeDamageForSeconds protection, string path)
        {
            // The toggle writes the sign and keeps the magnitude. Seconds 2 switched off becomes
            // -2. Seconds 0 switched off becomes -0.001, so the off state survives even with no
            // duration.
            result.Add(new WeaponParameter { Key = path + "/invincible", Label = "Invincibility", Kind = WeaponValueKind.Toggle, Category = WeaponCategory.Firing,
                Hint = "Block incoming damage when this ability triggers. Healing still works.", Min = 0f, Max = 1f, Step = 1f,
                Read = () => protection.seconds < 0f ? 0f : 1f,
                Write = value => protection.seconds = (value >= .5f ? 1f : -1f) * Math.Max(Math.Abs(protection.seconds), .001f) });
            // Read shows the magnitude. Write keeps an off state negative: with seconds at -2,
            // writing 5 stores -5, and writing 0 stores -0.001. With seconds positive, the value
            // is stored unchanged.
            result.Add(new WeaponParameter { Key = path + "/seconds", Label = "Invincibility time", Category = WeaponCategory.Firing,
                Hint = "Seconds of damage immunity each time this ability triggers.", Min = 0f, Max = 3600f, Step = .1f,
                Read = () => Math.Abs(protection.seconds),
                Write = value => protection.seconds = protection.seconds < 0f ? -Math.Max(value, .001f) : value });
            Add(result, protection, "playOnStart", path + "/playOnStart", "Invincible at spawn", "Also trigger the immunity when the unit appears.", WeaponCategory.Firing);
        }

        /// <summary>
        /// Lists the settings of a conditional event. Keys carry event and condition indexes, such
        /// as "path/event0/condition1/value", so they stay stable only while the arrays keep their
        /// order.
        /// </summary>
        private static void Conditions(List<WeaponParameter> result, ConditionalEvent owner, string path)
        {
            // A null events array is treated as empty, and index pairs keep positions even when
            // some entries are null.
            foreach (var item in (owner.events ?? Array.Empty<ConditionalEventInstance>()).Select((value, index) => new { value, index }))
            {
                if (item.value == null) continue;
                var eventPath = path + "/event" + item.index;
                Add(result, item.value, "delay", eventPath + "/delay", "Event wind-up", "Seconds between meeting the trigger and activating this event.", WeaponCategory.Firing, 0f, 3600f);
                Add(result, item.value, "stopWeaponAttacksFor", eventPath + "/stopWeaponAttacksFor", "Weapon pause", "Seconds this event prevents normal weapon attacks.", WeaponCategory.Firing, 0f, 3600f);
                foreach (var childItem in (item.value.conditions ?? Array.Empty<EventCondition>()).Select((value, index) => new { value, index }))
                {
                    var child = childItem.value; if (child == null) continue;
                    var conditionPath = eventPath + "/condition" + childItem.index;
                    // Only these condition types are exposed. Any other type gets a null label and
                    // is skipped.
                    var label = child.conditionType == EventCondition.ConditionType.cooldown ? "Ability cooldown"
                        : child.conditionType == EventCondition.ConditionType.minDistance ? "Trigger distance"
                        : child.conditionType == EventCondition.ConditionType.angleToTarget ? "Trigger angle"
                        : child.conditionType == EventCondition.ConditionType.targetHealthPercent ? "Target health threshold"
                        : child.conditionType == EventCondition.ConditionType.ownerHealthPercent ? "Own health threshold"
                        : child.conditionType == EventCondition.ConditionType.damageThreshold ? "Damage dealt threshold"
                        : (child.conditionType == EventCondition.ConditionType.percentChance || child.conditionType == EventCondition.ConditionType.chancePerSecond) ? "Activation chance" : null;
                    if (label == null) continue;
                    // Fraction-based types are limited to 1, chance per second to 100, and the
                    // rest to 100000. A limit of 1 also gives a step of 0.05 instead of 0.1.
                    var maximum = child.conditionType == EventCondition.ConditionType.percentChance
                        || child.conditionType == EventCondition.ConditionType.ownerHealthPercent ? 1f
                        : child.conditionType == EventCondition.ConditionType.chancePerSecond ? 100f : 100000f;
                    // For types without a fixed hint, the hint is built from the condition's value
                    // type in lower case. For a minimum distance measured from weapon range, it
                    // notes that the value adds to that range.
                    var hint = child.conditionType == EventCondition.ConditionType.cooldown ? "Seconds between activations."
                        : child.conditionType == EventCondition.ConditionType.percentChance ? "Activation probability from 0 to 1."
                        : child.conditionType == EventCondition.ConditionType.chancePerSecond ? "Activation probability per second; values above 1 can trigger more often."
                        : child.conditionType == EventCondition.ConditionType.ownerHealthPercent ? "Activate at or below this fraction of the unit's remaining health, from 0 to 1."
                        : "Native " + child.valueType.ToString().ToLowerInvariant() + " threshold"
                            + (child.conditionType == EventCondition.ConditionType.minDistance && child.rangeType == EventCondition.RangeType.weaponRange
                                ? "; added to the unit's weapon range." : ".");
                    // Cooldowns are listed under timing and every other condition under combat.
                    Add(result, child, "value", conditionPath + "/value", label, hint,
                        child.conditionType == EventCondition.ConditionType.cooldown ? WeaponCategory.Firing : WeaponCategory.Combat,
                        0f, maximum, maximum == 1f ? .05f : .1f);
                    // Only cooldown conditions expose the random extra and start-on-cooldown
                    // settings.
                    if (child.conditionType == EventCondition.ConditionType.cooldown)
                    {
                        Add(result, child, "extraRandomCooldown", conditionPath + "/extraRandomCooldown", "Cooldown variation", "Additional random seconds added to each cooldown.", WeaponCategory.Firing, 0f, 3600f);
                        Add(result, child, "startOnCD", conditionPath + "/startOnCD", "Start on cooldown", "Wait for the initial cooldown before the first activation.", WeaponCategory.Firing);
                    }
                }
            }
        }

        /// <summary>
        /// Binds one field through UnitWeaponCatalog.Bind and fits its limits to its kind and
        /// current value. Fields that fail to bind or bind as text are left out silently.
        /// </summary>
        private static void Add(List<WeaponParameter> result, object target, string member, string key, string label, string hint,
            WeaponCategory category, float min = 0f, float max = 100000f, float step = .1f)
        {
            var parameter = UnitWeaponCatalog.Bind(target, member); if (parameter == null || parameter.Kind == WeaponValueKind.Text) return;
            parameter.Key = key; parameter.Label = label; parameter.Hint = hint; parameter.Category = category;
            // Toggles are always limited to 1, and choices to their last option index. The given
            // max applies only to numeric kinds.
            parameter.Min = min; parameter.Max = parameter.Kind == WeaponValueKind.Toggle ? 1f : parameter.Kind == WeaponValueKind.Choice ? parameter.Choices.Length - 1 : max;
            // Integer fields never step by less than 1, so a default step of 0.1 becomes 1.
            parameter.Step = parameter.Integer ? Math.Max(1f, step) : step;
            // A negative damage field is shown as healing. For example, a stored -50 reads as 50,
            // and writing 80 stores -80.
            if (member == "damage" && parameter.Read() < 0f)
            {
                var read = parameter.Read; var write = parameter.Write;
                parameter.Read = () => -read(); parameter.Write = value => write(-value);
                parameter.Label = "Healing amount";
                parameter.Hint = "Health restored by this ability effect. Negative values deal damage instead.";
            }
            // Limits are widened to include the current value, read after any healing inversion. A
            // radius already at 0.005 with a minimum of 0.01 lowers the minimum to 0.005, so the
            // value is not clamped when first shown.
            var current = parameter.Read();
            if (FormationMember.Finite(current)) { parameter.Min = Math.Min(parameter.Min, current); parameter.Max = Math.Max(parameter.Max, current); }
            result.Add(parameter);
        }

        /// <summary>
        /// Creates an entry that is not bound to any field. Read always returns the given default
        /// and there is no Write delegate, so the value is carried by the key alone.
        /// </summary>
        private static void Custom(List<WeaponParameter> result, string key, string label, string hint, WeaponCategory category,
            float original, float min, float max, float step = .1f)
        {
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step, Read = () => original });
        }

        private static void CurveMultiplier(List<WeaponParameter> result, Component component, string member, string key, string label, string hint, WeaponCategory category)
        {
            var field = component.GetType().GetField(member);
            // The curve is captured once, before any edits.
            var original = (AnimationCurve)field.GetValue(component);
            // Read always reports 1. Each write rescales the captured curve from 1 to the new
            // factor, so writing 2 and then 3 gives three times the starting height, not six.
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Min = .01f, Max = 100f, Step = .1f, Read = () => 1f,
                Write = value => field.SetValue(component, UnitWeaponCatalog.RescaleCurve(original, 1f, value)) });
        }

        /// <summary>
        /// Yields the assets Scan should recurse into. It combines filtered references from
        /// UnitWeaponCatalog with two fields found by reflection. Each result carries a Replace
        /// delegate that writes a clone back into the owning field.
        /// </summary>
        internal static IEnumerable<UnitWeaponCatalog.AssetReference> References(GameObject root, string prefix)
        {
            if (root == null) yield break;
            // References whose owner sits inside a template are dropped, as are assets that are
            // units or plain children of the root.
            foreach (var reference in UnitWeaponCatalog.References(root, prefix))
                if (reference.Owner != null && !InsideTemplate(root.transform, reference.Owner.transform)
                    && IsExternalReference(root, reference.Asset)) yield return reference;
            // Besides the shared references, the spawned object of SpawnObject and the source
            // sword of SpookySwords are read by field name.
            var components = root.GetComponentsInChildren<Component>(true);
            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i];
                if (component == null || InsideTemplate(root.transform, component.transform)) continue;
                string field = component is SpawnObject ? "objectToSpawn" : component is SpookySwords ? "sourceSword" : null;
                if (field == null) continue;
                var member = component.GetType().GetField(field);
                var asset = member?.GetValue(component) as GameObject;
                // For SpawnObject, the asset must also be under the root. Combined with the
                // external-reference test, this keeps only templates nested inside the root. Sword
                // sources may also lie outside the root.
                if (asset == null || !IsExternalReference(root, asset) || (component is SpawnObject && !asset.transform.IsChildOf(root.transform))) continue;
                // The key follows the same prefix:path form as Scan, ending in the field name, and
                // becomes the prefix for the nested scan.
                yield return new UnitWeaponCatalog.AssetReference { Key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + field, Asset = asset,
                    Owner = component, Replace = clone => member.SetValue(component, clone) };
            }
        }

        /// <summary>
        /// An asset counts as a separate scan target when it is not a unit and either lies outside
        /// the root or sits under a template marker within it.
        /// </summary>
        private static bool IsExternalReference(GameObject root, GameObject asset)
        {
            return asset != null && asset.GetComponent<Unit>() == null && (!asset.transform.IsChildOf(root.transform) || InsideTemplate(root.transform, asset.transform));
        }

        /// <summary>
        /// Reports whether a node, or any ancestor below the root, carries AbilityTemplateMarker.
        /// The root itself is not checked. For a node outside the root, the walk goes on up to the
        /// top of its hierarchy.
        /// </summary>
        private static bool InsideTemplate(Transform root, Transform node)
        {
            for (; node != null && node != root; node = node.parent) if (node.GetComponent<AbilityTemplateMarker>() != null) return true;
            return false;
        }
    }
}
