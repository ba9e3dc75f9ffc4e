/*
 * Builds a flat list of editable parameters for a weapon GameObject and its projectile. It matches
 * every component in both hierarchies against a static table of public member paths and binds each
 * match to reflection-based read and write delegates. Build is the entry point: it scans the
 * weapon under the "w" key prefix and the projectile under "p", adds size, rotation, lifetime and
 * distance rows, then drops duplicate keys and numbers clashing labels. Scan follows prefabs that
 * components reference, such as spawned objects, effect prefabs and hit effects, up to depth 3,
 * and extends each key with the referencing slot so nested copies stay distinct. Bind and SetPath
 * walk dotted member paths and write value-type parents back, so struct fields such as a Vector3
 * axis really change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Exposes native weapon settings recursively through components and attached proxies.
    /// </summary>
    internal static class UnitWeaponCatalog
    {
        /// <summary>
        /// One catalog row. Type is matched with IsInstanceOfType, so a row registered for Weapon
        /// also applies to every subclass such as RangeWeapon or MeleeWeapon. Min, Max and Step are
        /// copied onto each parameter built from the row.
        /// </summary>
        private sealed class FieldSpec
        {
            internal Type Type;
            /// <summary>
            /// Dotted path such as "selfImpulse.z". Each segment must be a public instance field or
            /// property of the previous segment's type; otherwise Bind yields null and the row is
            /// skipped for that component.
            /// </summary>
            internal string Member;
            internal string Label;
            internal string Hint;
            internal WeaponCategory Category;
            /// <summary>
            /// Min and Max default to float.MinValue and float.MaxValue when a row omits them,
            /// which leaves such rows effectively unbounded.
            /// </summary>
            internal float Min;
            internal float Max;
            /// <summary>
            /// Defaults to 0.1. Scan raises it to at least 1 for int and enum members.
            /// </summary>
            internal float Step;
        }

        /// <summary>
        /// Filled once by the static constructor and only read afterwards. Insertion order matters:
        /// Scan emits a component's rows in this order, the key de-duplication in Build keeps the
        /// first occurrence, and duplicate-label numbering follows the same order.
        /// </summary>
        private static readonly List<FieldSpec> Fields = new List<FieldSpec>();

        /// <summary>
        /// Registers the catalog. The same member name can appear under several types, such as
        /// damage on CollisionWeapon, ProjectileHit, Explosion and StunEffect. Their keys still
        /// differ because ComponentPath embeds the component's type name.
        /// </summary>
        static UnitWeaponCatalog()
        {
            // Combat conditions.
            Add<Weapon>(WeaponCategory.Combat, "maxRange", "Attack distance",
                "Distance at which this weapon can begin attacking.", 0, float.MaxValue);
            // Angles are bounded to 0–360 here and on the block angle. Numeric rows without
            // explicit bounds get the full float range.
            Add<MeleeWeapon>(WeaponCategory.Combat, "maxAngle", "Attack angle",
                "Allowed angle to the target before a swing starts, in degrees.", 0, 360);
            Add<Weapon>(WeaponCategory.Combat, "internalCooldown", "Attack cooldown",
                "Seconds between attacks before the unit's attack-speed multiplier.", 0, float.MaxValue);
            Add<Weapon>(WeaponCategory.Combat, "randomCooldown", "Random cooldown",
                "Vary attack timing instead of using a fixed interval.");
            Add<Weapon>(WeaponCategory.Combat, "startOnCooldown", "Start on cooldown",
                "Wait for the first cooldown before attacking.");
            // An enum member becomes a Choice parameter. Scan later replaces its displayed names
            // with two readable labels, after Min and Max have already been taken from the enum's
            // own names.
            Add<Weapon>(WeaponCategory.Combat, "m_weaponTargetType", "Valid targets",
                "Enemies only, or allies as well.");

            // Aiming and shot geometry.
            Add<RangeWeapon>(WeaponCategory.Combat, "possessionAimingMode", "Possession aiming",
                "How this weapon aims while you possess its unit.");
            Add<RangeWeapon>(WeaponCategory.Firing, "spread", "Shot spread",
                "Lower values produce a tighter shot pattern.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "projectileSpeedSpread", "Speed variation",
                "Random variation in projectile launch speed.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "extraSpreadInMelee", "Close-range spread",
                "Additional inaccuracy when the target is within 5 metres.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "extraCDInMelee", "Close-range delay",
                "Extra cooldown after a close-range shot. Works only while Close-range spread is above zero.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "spawnDelay", "Wind-up time",
                "Delay between an attack and its first shot.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "useSpawnDelayForEveryShot", "Wind up every shot",
                "With a magazine above 1, wait the wind-up before every shot instead of only the first.");
            // Count-like rows pass a step of 1. For int members Scan would raise the step to 1
            // anyway, and Bind rounds every written value to a whole number.
            Add<RangeWeapon>(WeaponCategory.Firing, "numberOfObjects", "Projectiles per attack",
                "Number of projectiles in each attack. Several shots at once overlap unless Shot spread is above zero.", 1, 256, 1);
            Add<RangeWeapon>(WeaponCategory.Firing, "delayPerSpawn", "Time between shots",
                "Seconds between the projectiles of one attack. Setting it makes an attack fire one shot at a time.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "magSize", "Magazine size",
                "Shots fired before reloading. On a weapon that fires one shot per cooldown, raising it fires the extra shots quickly and the old cooldown becomes the reload.",
                1, 100000, 1);
            Add<RangeWeapon>(WeaponCategory.Firing, "reloadTime", "Reload time",
                "Seconds needed to reload after the last shot of a magazine. Only used when Magazine size is above 1.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "reTargetPerShot", "Retarget each shot",
                "Aim each projectile of an attack at the target's current position.");
            Add<RangeWeapon>(WeaponCategory.Firing, "useRandomDelay", "Random shot timing",
                "Vary the time between the projectiles of one attack.");
            Add<RangeWeapon>(WeaponCategory.Firing, "minRandom", "Minimum timing multiplier",
                "Lower bound of the random time multiplier between projectiles.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "maxRandom", "Maximum timing multiplier",
                "Upper bound of the random time multiplier between projectiles.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "maxProjectilesPerFrane", "Projectiles per frame",
                "Projectiles fired together before each pause. Zero fires them all at once, or one at a time if a timing row is set.", 0, 256, 1);
            Add<RangeWeapon>(WeaponCategory.Firing, "force", "Launch force",
                "Extra velocity applied to physical projectiles.");
            Add<RangeWeapon>(WeaponCategory.Firing, "charge", "Shot power",
                "Scale launch speed and direct projectile hits. Spawned effects have separate damage controls. Zero keeps the native shot values.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "shootRecoil", "Weapon recoil",
                "Kick applied to the weapon when firing.");
            Add<RangeWeapon>(WeaponCategory.Firing, "torsoRecoil", "Body recoil",
                "Kick applied to the unit when firing.");
            Add<RangeWeapon>(WeaponCategory.Firing, "spawnPosition", "Shot origin",
                "Fire from the muzzle, target, ground, or own torso.");
            Add<RangeWeapon>(WeaponCategory.Firing, "characterForwardOffset", "Forward firing offset",
                "Move the shot origin along the unit's facing direction.");
            Add<RangeWeapon>(WeaponCategory.Firing, "clampRange", "Maximum effect distance",
                "Maximum reach of this shot's target-based effect, such as a beam or lightning.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "fallTime", "Falling shot time",
                "Seconds a unit spawned by this weapon stays in its falling state.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomType", "Random offset distribution",
                "Surface or interior of a sphere for the random shot offset. Used only while Random shot offset is above zero.");
            Add<RangeWeapon>(WeaponCategory.Firing, "randomX", "Random offset X",
                "Horizontal weighting of the random shot offset. Used only while Random shot offset is above zero.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomY", "Random offset Y",
                "Vertical weighting of the random shot offset. Used only while Random shot offset is above zero.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomZ", "Random offset Z",
                "Depth weighting of the random shot offset. Used only while Random shot offset is above zero.", 0, float.MaxValue);
            // Vector expands this into positionOffset.x, .y and .z, labelled Shot offset X, Y and
            // Z. Each axis gets the default unbounded range and 0.1 step.
            Vector<RangeWeapon>(WeaponCategory.Firing, "positionOffset", "Shot offset",
                "Offset from the normal firing position.");
            Add<RangeWeapon>(WeaponCategory.Firing, "randomPosition", "Random shot offset",
                "Randomize the projectile's starting position.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Firing, "parentToMe", "Attach shots to weapon",
                "Keep the spawned effect attached to its weapon so it follows the weapon's movement. Offered only for shots that stay in place, such as beams.");

            // Melee and impact sources.
            Add<MeleeWeapon>(WeaponCategory.Combat, "curveForce", "Swing force",
                "Strength applied during the swing.", 0, float.MaxValue);
            Add<MeleeWeapon>(WeaponCategory.Combat, "yTargetOffset", "Aim height offset",
                "Aim above or below the target.");
            Add<MeleeWeapon>(WeaponCategory.Combat, "requiredPowerToParry", "Parry threshold",
                "Power required to parry this weapon.", 0, float.MaxValue);
            Add<MeleeWeapon>(WeaponCategory.Combat, "canDealDamageOutSideOfSwing", "Contact damage",
                "Allow damage even when this weapon is not swinging.");
            Add<MeleeWeapon>(WeaponCategory.Combat, "setDirectionContinious", "Track target during swing",
                "Keep adjusting the swing direction.");
            Add<MeleeWeapon>(WeaponCategory.Combat, "setDirectionContiniousDuringWindup", "Track during wind-up",
                "Adjust the swing direction before it starts.");
            Add<MeleeWeapon>(WeaponCategory.Combat, "directionContiniousLerp", "Swing tracking speed",
                "How quickly the swing follows target movement.", 0, float.MaxValue);
            // A lower bound of -100000 rather than zero admits negative values, which the hint
            // describes as healing. The same bound recurs on every damage-like row.
            Add<CollisionWeapon>(WeaponCategory.Combat, "damage", "Hit damage",
                "Base collision damage before the unit's damage multiplier. Negative values heal the target.", -100000, float.MaxValue);
            Add<CollisionWeapon>(WeaponCategory.Combat, "staticDamageValue", "Fixed hit damage",
                "Use fixed damage instead of impact-dependent damage.");
            Add<CollisionWeapon>(WeaponCategory.Combat, "impactMultiplier", "Impact multiplier",
                "Scale the force of a collision.", 0, float.MaxValue);
            Add<CollisionWeapon>(WeaponCategory.Combat, "onImpactForce", "Extra knockback",
                "Additional force applied on impact.");
            Add<CollisionWeapon>(WeaponCategory.Combat, "minVelocity", "Minimum hit speed",
                "Weapon speed required to deal collision damage.", 0, float.MaxValue);
            Add<CollisionWeapon>(WeaponCategory.Combat, "cooldown", "Hit cooldown",
                "Minimum time between collision hits.", 0, float.MaxValue);
            Add<CollisionWeapon>(WeaponCategory.Combat, "ignoreTeamMates", "Ignore allies",
                "Prevent direct hit and spawned blast damage to allies, including the wielder.");
            Add<CollisionWeapon>(WeaponCategory.Combat, "teamDamage", "Friendly damage multiplier",
                "Scale direct hit and spawned blast damage to allies, including the wielder.", 0, float.MaxValue);
            Add<CollisionWeapon>(WeaponCategory.Combat, "onlyOncePerData", "One hit per target",
                "Restrict repeated collision hits.");
            Add<CollisionWeapon>(WeaponCategory.Combat, "selfDamageMultiplier", "Self damage multiplier",
                "Scale damage dealt to the wielder.", 0, float.MaxValue);

            // Projectile lifetime and impact rules.
            Add<ProjectileHit>(WeaponCategory.Projectiles, "damage", "Projectile damage",
                "Base damage before weapon and unit multipliers. Negative values heal the target.", -100000, float.MaxValue);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "force", "Projectile knockback",
                "Force delivered when the projectile hits.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "allowedHits", "Hits before stopping",
                "Number of collisions allowed for a projectile.", 1, 10000, 1);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "allowRepeat", "Repeated target hits",
                "Off limits each shot to one damaging hit per target, including its blast.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "destroyOnHit", "Destroy on hit",
                "Remove the projectile after a hit.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "stopOnMapHit", "Stop on terrain",
                "Stop when the projectile hits the map.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "stopAditionalHitsOnArmor", "Armor stops piercing",
                "Prevent further hits after striking armor.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "blockPoweredNeeded", "Power needed to block",
                "Block power required to stop this projectile.", 0, float.MaxValue);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "ignoreTeamMates", "Ignore friendly targets",
                "Skip projectile collisions with allies.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "alwaysHitTeamMates", "Hit friendly targets",
                "Allow projectile damage to allies.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "canHitOrgUnit", "Can hit wielder",
                "Allow the projectile to hit its own unit.");
            Add<ProjectileHit>(WeaponCategory.Projectiles, "destroyOnRefect", "Destroy on reflection",
                "Remove this projectile when it is reflected.");

            // Projectile movement.
            Add<MoveTransform>(WeaponCategory.Projectiles, "selfImpulse.z", "Projectile speed",
                "Forward launch speed.");
            Add<MoveTransform>(WeaponCategory.Projectiles, "worldImpulse.y", "Upward launch speed",
                "Additional vertical speed in world space.");
            Add<MoveTransform>(WeaponCategory.Projectiles, "gravity", "Projectile gravity",
                "Downward acceleration during flight.");
            Add<MoveTransform>(WeaponCategory.Projectiles, "drag", "Projectile drag",
                "How quickly the projectile loses velocity.", 0, float.MaxValue);
            Add<MoveTransform>(WeaponCategory.Projectiles, "randomVelocitySpread", "Velocity spread",
                "Random variation in launch speed.", 0, float.MaxValue);
            Add<MoveTransform>(WeaponCategory.Projectiles, "rotationFollowVelocity", "Face flight direction",
                "Rotate the projectile to follow its velocity.");
            Add<AddForce>(WeaponCategory.Projectiles, "force.z", "Physical projectile speed",
                "Forward launch impulse for physical projectiles.");
            Add<AddForce>(WeaponCategory.Projectiles, "worldForce.y", "Physical upward speed",
                "Additional world-space vertical launch impulse.");
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "minBounce", "Minimum bounce retention",
                "Minimum fraction of speed and impact retained after a bounce.", 0, float.MaxValue);
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "maxBounce", "Maximum bounce retention",
                "Maximum fraction retained after a bounce.", 0, float.MaxValue);
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "minVel", "Minimum bounce speed",
                "Prevent a bounce from falling below this speed.", 0, float.MaxValue);
            Add<Compensation>(WeaponCategory.Projectiles, "forwardCompensation", "Distance speed assistance",
                "Extra launch speed added for distant targets.", 0, float.MaxValue);
            Add<Compensation>(WeaponCategory.Projectiles, "clampDistance", "Assistance distance",
                "Maximum distance used for launch-speed compensation.", 0, float.MaxValue);
            Add<Compensation>(WeaponCategory.Projectiles, "velocityPrediction", "Target velocity prediction",
                "Lead the shot using the target's velocity.", 0, float.MaxValue);
            Add<Compensation>(WeaponCategory.Projectiles, "positionPredictionAmount", "Aim prediction strength",
                "Strength of the existing target prediction.", 0, float.MaxValue);
            Add<Compensation>(WeaponCategory.Projectiles, "upwardsRangeCompensation", "Ballistic aim assistance",
                "Aim higher to compensate for distant targets.");
            Add<RaycastTrail>(WeaponCategory.Projectiles, "radius", "Projectile collision radius",
                "Radius used by the projectile's native hit detection.", 0, float.MaxValue);

            // Explosions, movement effects, and runtime behaviors.
            Add<Explosion>(WeaponCategory.Effects, "radius", "Explosion radius",
                "Radius of the blast area. Its effect graphics resize proportionally in either direction.", 0, float.MaxValue);
            Add<Explosion>(WeaponCategory.Effects, "damage", "Explosion damage",
                "Base damage dealt inside the blast. Negative values heal affected targets.", -100000, float.MaxValue);
            Add<Explosion>(WeaponCategory.Effects, "percentDamage", "Health-based blast damage",
                "Fraction of maximum health; 1 is 100%. Negative values heal that fraction instead.", -100000, float.MaxValue);
            Add<Explosion>(WeaponCategory.Effects, "force", "Explosion knockback",
                "Force applied by the blast.");
            Add<Explosion>(WeaponCategory.Effects, "forceDirection", "Blast direction",
                "Push outward or along the explosion's forward direction.");
            Add<Explosion>(WeaponCategory.Effects, "stopAttacksFor", "Blast interruption",
                "Seconds for which the blast interrupts attacks.", 0, float.MaxValue);
            Add<Explosion>(WeaponCategory.Effects, "ignoreTeamMates", "Blast ignores allies",
                "Prevent the blast from affecting teammates.");
            Add<Explosion>(WeaponCategory.Effects, "onlyTeamMates", "Blast affects allies only",
                "Limit the explosion to friendly units.");

            Add<BlockMove>(WeaponCategory.Combat, "blockPower", "Blocking strength",
                "Power available to block incoming attacks.", 0, float.MaxValue);
            Add<BlockMove>(WeaponCategory.Combat, "blockAngle", "Blocking angle",
                "Angle covered by the block.", 0, 360);
            Add<BlockMove>(WeaponCategory.Combat, "projectilesPerBlock", "Projectiles per block",
                "Maximum projectiles handled by each block.", 1, 10000, 1);
            Add<BlockMove>(WeaponCategory.Combat, "reflect", "Reflect projectiles",
                "Reflect blocked projectiles.");
            Add<BlockMove>(WeaponCategory.Combat, "destoryProjectile", "Destroy blocked projectiles",
                "Destroy projectiles instead of leaving them active.");
            Add<BlockMove>(WeaponCategory.Combat, "goodReflectChance", "Reflection chance",
                "Native chance of a successful reflection.", 0, 1);
            Add<BlockMove>(WeaponCategory.Combat, "switchTeam", "Convert reflected shots",
                "Change reflected projectiles to the blocking unit's team.");
            Add<Armor>(WeaponCategory.Combat, "projectileHitForceMultiplier", "Shield impact multiplier",
                "Scale projectile knockback on this armored surface.", 0, float.MaxValue);
            Add<Holdable>(WeaponCategory.Handling, "ignoreDissarm", "Resist disarming",
                "Keep the weapon when disarm effects are applied.");
            // Three-level path: Holdable.holdableData, then relativePosition, then one axis. Each
            // intermediate value is read, changed and reassigned from the innermost level outward.
            Vector<Holdable>(WeaponCategory.Handling, "holdableData.relativePosition", "Grip position",
                "Position of the weapon relative to its wielder.");
            Add<Holdable>(WeaponCategory.Handling, "holdableData.lookAtTargetWhenWithin", "Aim tracking distance",
                "Distance within which the held weapon tracks its target.", 0, float.MaxValue);
            Add<Holdable>(WeaponCategory.Handling, "holdableData.extraGrabDistance", "Extra grip distance",
                "Additional distance allowed when grabbing the weapon.");
            // Mass keeps a floor of 0.01 instead of zero. When Scan finds a Rigidbody under a
            // projectile prefix, these three Rigidbody rows are moved to the Projectiles category
            // and relabelled; Weapon mass becomes Projectile mass.
            Add<Rigidbody>(WeaponCategory.Handling, "mass", "Weapon mass",
                "Physical mass of this weapon body.", 0.01f, float.MaxValue);
            Add<Rigidbody>(WeaponCategory.Handling, "drag", "Body drag",
                "Resistance to linear movement.", 0, float.MaxValue);
            Add<Rigidbody>(WeaponCategory.Handling, "angularDrag", "Angular drag",
                "Resistance to rotation.", 0, float.MaxValue);
            // String members become Text parameters. For SoundRef, Scan flags the row as a sound
            // picker and replaces this hint with the faction-list wording, so the Category/Effect
            // text here is overwritten for all three SoundRef rows.
            Add<MeleeWeapon>(WeaponCategory.Handling, "SoundRef", "Swing sound",
                "Sound name in Category/Effect format; empty disables it.");
            Add<MeleeWeapon>(WeaponCategory.Handling, "soundDelay", "Swing sound delay",
                "Delay before playing the swing sound.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Handling, "SoundRef", "Firing sound",
                "Choose a sound from the faction list. No sound disables it.");
            Add<RangeWeapon>(WeaponCategory.Handling, "soundDelay", "Firing sound delay",
                "Delay before playing the firing sound.", 0, float.MaxValue);
            Add<RangeWeapon>(WeaponCategory.Handling, "soundTiming", "Firing sound timing",
                "Play the sound on the attack call or the actual shot.");
            Add<ProjectileHit>(WeaponCategory.Effects, "SoundRef", "Impact sound",
                "Sound name in Category/Effect format; empty disables it.");

            // Existing projectile and hit effects.
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "damagePerStack", "Effect damage per stack",
                "Damage applied by each stack of the existing effect. Negative values heal over time.", -100000, float.MaxValue);
            // Bind wraps the Write delegate of effectTime and effectDuration on
            // DamageOverTimeEffect with WeaponEffectTiming.Bind. effectTime keeps a 0.01 floor.
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "effectTime", "Effect time",
                "Seconds per effect cycle. Higher values spread damage or healing out more slowly.", 0.01f, float.MaxValue);
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "effectDuration", "Effect duration",
                "Number of effect cycles. Time × duration gives seconds. Increasing this can also increase total damage or healing.", 0, float.MaxValue);
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "forcePerStack", "Effect force per stack",
                "Force applied by each effect stack.");
            Add<StunEffect>(WeaponCategory.Effects, "stunTime", "Stun duration",
                "Length of the existing stun effect.", 0, float.MaxValue);
            Add<StunEffect>(WeaponCategory.Effects, "stunDelay", "Stun delay",
                "Delay before the existing stun starts.", 0, float.MaxValue);
            Add<StunEffect>(WeaponCategory.Effects, "damage", "Stun damage",
                "Damage associated with the existing stun effect. Negative values heal the target.", -100000, float.MaxValue);
            Add<StunEffect>(WeaponCategory.Effects, "force", "Stun knockback",
                "Knockback associated with the existing stun.");
            Add<Effect_IceArrow>(WeaponCategory.Effects, "effectAmount", "Freeze strength",
                "Strength added by the existing ice effect.", 0, float.MaxValue);
            Add<Effect_IceArrow>(WeaponCategory.Effects, "dragPerAmount", "Freeze drag",
                "Slowing force per unit of ice effect.", 0, float.MaxValue);
            Add<Effect_IceArrow>(WeaponCategory.Effects, "removeDragSpeed", "Freeze recovery",
                "Speed at which freezing wears off.", 0, float.MaxValue);
            Add<Tesla_MaxTargets>(WeaponCategory.Effects, "maxAllowedTargets", "Maximum zap targets",
                "Targets one zap can reach before it stops.", 1, 10000, 1);
            Add<SpawnObject>(WeaponCategory.Effects, "numberToSpawn", "Chained effects",
                "Follow-up effects spawned each time.", 0, 256, 1);
            Add<SpawnObject>(WeaponCategory.Effects, "timeBetweenSpawns", "Chain delay",
                "Seconds between follow-up effects.", 0, float.MaxValue);
            Add<SpawnObject>(WeaponCategory.Effects, "maxRange", "Chain reach",
                "Distance a follow-up effect can reach a new target.", 0, float.MaxValue);
            Add<UnitDontWalkFor>(WeaponCategory.Effects, "time", "Freeze time",
                "Seconds this stage stops the target from walking.", 0, float.MaxValue);
            Add<FreezeBody>(WeaponCategory.Effects, "freezePosisiton", "Freeze in place",
                "Lock the target's body position while frozen.");
            Add<FreezeBody>(WeaponCategory.Effects, "freezeRotation", "Freeze rotation",
                "Lock the target's rotation instead; this replaces the position lock.");
            // Scan produces DelayEvent rows only when the same GameObject also carries a
            // FreezeBody; other DelayEvent components are skipped.
            Add<DelayEvent>(WeaponCategory.Effects, "delay", "Freeze stage timing",
                "Seconds before this freeze stage runs its event.", 0, float.MaxValue);
            Add<TrailRenderer>(WeaponCategory.Effects, "time", "Trail lifetime",
                "Seconds for which the existing trail remains visible.", 0, float.MaxValue);
            Add<TrailRenderer>(WeaponCategory.Effects, "widthMultiplier", "Trail width",
                "Width multiplier for the existing trail.", 0, float.MaxValue);
        }

        /// <summary>
        /// Appends one row to Fields. The default bounds leave numbers unbounded and the 0.1 step
        /// suits fractional values; rows for counts pass a step of 1 explicitly.
        /// </summary>
        private static void Add<T>(WeaponCategory category, string member, string label, string hint,
            float min = float.MinValue, float max = float.MaxValue, float step = 0.1f)
        {
            Fields.Add(new FieldSpec { Type = typeof(T), Member = member, Category = category,
                Label = label, Hint = hint, Min = min, Max = max, Step = step });
        }

        /// <summary>
        /// Expands one vector member into three axis rows by appending .x, .y or .z to the member
        /// path and the upper-case axis letter to the label. The three rows share the hint and are
        /// tuned independently.
        /// </summary>
        private static void Vector<T>(WeaponCategory category, string member, string label, string hint)
        {
            foreach (var axis in new[] { "x", "y", "z" })
                Add<T>(category, member + "." + axis, label + " " + axis.ToUpperInvariant(), hint);
        }

        /// <summary>
        /// Builds controls for both the weapon hierarchy and its native projectile prefab.
        /// </summary>
        internal static List<WeaponParameter> Build(GameObject weapon, GameObject projectile,
            bool includeDefaultProjectile = true)
        {
            // When requested, the projectile is resolved from the weapon's shot assets, and the
            // result may replace the caller's value. With false, the caller's projectile is used
            // as given, and the applicability filter further down is skipped as well.
            if (includeDefaultProjectile)
                projectile = WeaponShotAssets.Resolve(weapon, projectile);
            // Weapon keys start with "w:". Scan also follows prefabs that the weapon references,
            // so effects spawned by a melee hit appear here under longer keys that begin with the
            // weapon prefix.
            List<WeaponParameter> result = Scan(weapon, "w", 0);
            // Projectile rows are added only when the weapon hierarchy, inactive children
            // included, contains a RangeWeapon and a projectile exists. A melee weapon passed with
            // a projectile gets none of them.
            var weaponRange = weapon?.GetComponentInChildren<RangeWeapon>(true);
            if (weaponRange != null && projectile != null)
            {
                result.AddRange(Scan(projectile, "p", 0));
                // Size, lifetime and travel distance for the projectile are extra rows whose keys
                // do not follow the component-path scheme. The lifetime and distance rows carry
                // only a Read of zero, which the hints define as keeping the native behaviour.
                Scale(result, projectile.transform, "p:scale", WeaponCategory.Projectiles, "Projectile size");
                Custom(result, "p:lifetime", "Projectile lifetime",
                    "Seconds before removal; zero keeps the native lifetime.", WeaponCategory.Projectiles, 0);
                Custom(result, "p:distance", "Projectile travel distance",
                    "Maximum travel distance; zero keeps the native behavior.", WeaponCategory.Projectiles, 0);
            }
            // Weapon size and three grip-rotation rows bounded to ±360 degrees are appended
            // whenever a weapon exists, ranged or not.
            if (weapon != null)
            {
                Scale(result, weapon.transform, "w:scale", WeaponCategory.Handling, "Weapon size");
                foreach (var axis in new[] { "x", "y", "z" })
                    Custom(result, "w:rotation." + axis, "Grip rotation " + axis.ToUpperInvariant(),
                        "Additional grip rotation in degrees.", WeaponCategory.Handling, -360, 360);
            }

            // Identical native components may otherwise expose the same generic path more than once.
            result = result
                .GroupBy(parameter => parameter.Key)
                .Select(group => group.First())
                .ToList();
            // Filter receives the resolved projectile and runs after de-duplication, so it sees
            // each key once.
            if (includeDefaultProjectile)
                WeaponApplicability.Filter(result, projectile);
            // For one specific projectile identifier, the damage row of an Explosion reached
            // through a SpawnObject reference is relabelled. The match relies on the key shape
            // built by References and Scan: the nested prefix contains "/objectToSpawn:", and the
            // key ends with the damage path of the #0 Explosion on its object.
            if (UnitWeaponData.Id(projectile) == new DatabaseID(-1, 1309842173))
            {
                foreach (var parameter in result.Where(parameter => parameter.Key.StartsWith("p:",
                    StringComparison.Ordinal) && parameter.Key.Contains("/objectToSpawn:")
                    && parameter.Key.EndsWith("@Explosion#0/damage", StringComparison.Ordinal)))
                {
                    parameter.Label = "Bullet rain damage";
                    parameter.Hint = "Base damage of each bullet-rain strike. Negative values heal; zero keeps the rain and knockback without flat damage. Independent of shot count and shot power.";
                }
            }

            // Keep identical labels distinct so every nested property remains independently tunable.
            foreach (var group in result.GroupBy(parameter => new { parameter.Category, parameter.Label })
                .Where(group => group.Count() > 1))
            {
                // Example: three rows labelled Projectile damage in one category become Projectile
                // damage 1, 2 and 3 in list order. A label that occurs once in its category is
                // left untouched. Equal labels in different categories are grouped separately and
                // stay unnumbered.
                var index = 0;
                foreach (var parameter in group)
                    parameter.Label = parameter.Label + " " + (++index);
            }
            // GroupBy keeps the order in which keys first occur. The result therefore runs: weapon
            // scan, projectile scan, projectile extras, then weapon size and rotation, with later
            // duplicates dropped.
            return result;
        }

        /// <summary>
        /// Produces rows for every matching component under root, then recurses into referenced
        /// prefabs with depth + 1 and the reference key as the new prefix. Depths 0 through 3 are
        /// scanned; a deeper call returns an empty list. Passing references as false limits the
        /// scan to root's own hierarchy. Nested scans always follow references. MeleeWeapon
        /// swing-duration rows use RescaleCurve on the force curve's time axis only.
        /// </summary>
        internal static List<WeaponParameter> Scan(GameObject root, string prefix, int depth,
            bool references = true)
        {
            var result = new List<WeaponParameter>();
            // A null root also ends recursion quietly when a reference leads nowhere.
            if (root == null || depth > 3) return result;

            // The true argument includes disabled objects, so inactive parts of a prefab are
            // tunable too. A component slot whose script cannot be loaded comes back null and is
            // skipped.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                // Computed once per component and shared by all its rows, in the form "1.0@<full
                // type name>#0".
                string path = ComponentPath(root.transform, component);
                // A component can match several rows through inheritance; a RangeWeapon picks up
                // both the Weapon rows and its own.
                foreach (var spec in Fields.Where(spec => spec.Type.IsInstanceOfType(component)))
                {
                    // Only owned timing groups can be scaled; a mixed group cannot safely
                    // be split and dividing the whole lasting effect would change other effects.
                    if (spec.Type == typeof(DelayEvent) && component.GetComponent<FreezeBody>() == null)
                        continue;

                    // Bind returns null when the path does not exist on this concrete type, ends
                    // in a read-only property, or ends in an unsupported type. Catalog rows for
                    // absent members therefore produce nothing.
                    var parameter = Bind(component, spec.Member);
                    if (parameter == null) continue;
                    // Key shape: prefix, colon, component path, slash, member, for example
                    // "w:0@<type>#0/maxRange".
                    parameter.Key = prefix + ":" + path + "/" + spec.Member;
                    parameter.Owner = component;
                    parameter.Member = spec.Member;
                    parameter.Label = spec.Label;
                    parameter.Hint = spec.Hint;
                    parameter.Category = spec.Category;
                    // Only health-percentage rows record their Explosion in PercentageOwner; every
                    // other row leaves it unset.
                    if (spec.Member == "percentDamage")
                        parameter.PercentageOwner = component as Explosion;
                    // The prefix test also matches nested reference prefixes that began with "p",
                    // so Rigidbodies inside projectile-spawned effects are relabelled too.
                    // Example: "Body drag" lowercases to "body drag", loses "body ", and becomes
                    // "Projectile drag".
                    if (prefix.StartsWith("p", StringComparison.Ordinal)
                        && component is Rigidbody)
                    {
                        parameter.Category = WeaponCategory.Projectiles;
                        parameter.Label = "Projectile "
                            + spec.Label.ToLowerInvariant()
                            .Replace("weapon ", "")
                            .Replace("body ", "");
                    }
                    parameter.Min = spec.Min;
                    parameter.Max = spec.Max;
                    parameter.Step = spec.Step;
                    // The range of a Choice row is the index range of its names array; an enum
                    // with four names gives 0 to 3, overriding the catalog bounds.
                    if (parameter.Kind == WeaponValueKind.Choice)
                    {
                        parameter.Min = 0;
                        parameter.Max = parameter.Choices.Length - 1;
                    }
                    if (spec.Member == "m_weaponTargetType")
                        parameter.Choices = new[] { "Enemies only", "Enemies and allies" };
                    // Integer members never step below 1, so the default 0.1 becomes 1.
                    if (parameter.Integer) parameter.Step = Math.Max(1, parameter.Step);
                    result.Add(parameter);

                    // A ranged weapon's firing sound may be held by a separate cast-sound component.
                    if (spec.Member == "SoundRef" && parameter.Kind == WeaponValueKind.Text)
                    {
                        // Every text SoundRef row, whichever catalog type produced it, is flagged
                        // as a sound picker and given the faction-list hint.
                        parameter.Sound = true;
                        parameter.Hint = "Choose a sound from the faction list. No sound disables it.";
                        var soundOwner = component;
                        // Captures the plain reflection writer before WriteText is replaced below.
                        // The wrapper then calls the underlying setter rather than itself.
                        var write = parameter.WriteText;
                        if (component is RangeWeapon firing)
                        {
                            // When a separate cast-sound component is found, reads and writes go
                            // to it, and it becomes the owner for pitch and volume. The row key
                            // still uses the RangeWeapon's own path.
                            var cast = WeaponCastSound.Fallback(firing);
                            if (cast != null)
                            {
                                var castSound = cast;
                                soundOwner = castSound;
                                parameter.ReadText = () => castSound.SoundRef;
                                write = sound => castSound.SoundRef = sound;
                            }
                        }
                        // Pitch and volume rows are added only when the binding supports this
                        // owner. Otherwise the text row keeps the plain reflection writer captured
                        // above.
                        if (WeaponSoundBinding.Supported(soundOwner))
                        {
                            // A whole sound may be muted or slowed down; the sound itself
                            // remains selectable, unlike granular audio-clip alterations.
                            parameter.WriteText = sound => WeaponSoundBinding.SetSound(soundOwner, write, sound);
                            // The sound row records the keys of its two companions. Those keys sit
                            // beside the SoundRef key, ending in /soundPitch and /soundVolume, and
                            // the companions are flagged InlineSoundControl.
                            parameter.SoundPitchKey = prefix + ":" + path + "/soundPitch";
                            parameter.SoundVolumeKey = prefix + ":" + path + "/soundVolume";
                            // Pitch is limited to 0.1–3 and volume to 0–10. Both companions read
                            // their current value from the binding rather than assuming 1.
                            result.Add(new WeaponParameter
                            { Key = parameter.SoundPitchKey, Label = parameter.Label + " pitch",
                                Category = parameter.Category, Hint = "Lower is deeper; higher is brighter and faster. One keeps the native pitch.",
                                Kind = WeaponValueKind.Number, Min = 0.1f, Max = 3f, Step = 0.1f,
                                InlineSoundControl = true,
                                Read = () => WeaponSoundBinding.Pitch(soundOwner),
                                Write = pitch => WeaponSoundBinding.SetPitch(soundOwner, pitch) });
                            result.Add(new WeaponParameter
                            { Key = parameter.SoundVolumeKey, Label = parameter.Label + " volume",
                                Category = parameter.Category, Hint = "Volume multiplier. Zero mutes; one keeps the original level. Playback is capped at the game's maximum.",
                                Kind = WeaponValueKind.Number, Min = 0f, Max = 10f, Step = 0.1f,
                                InlineSoundControl = true,
                                Read = () => WeaponSoundBinding.Volume(soundOwner),
                                Write = volume => WeaponSoundBinding.SetVolume(soundOwner, volume) });
                        }
                    }
                }

                // These are summaries of native length-independent curves, not raw curves.
                if (component is MeleeWeapon melee && melee.forceCurve?.length > 0)
                    result.Add(new WeaponParameter
                    {
                        Key = prefix + ":" + path + "/swingDuration", Label = "Swing duration",
                        Category = WeaponCategory.Combat,
                        Hint = "Seconds for the complete swing, preserving its original motion curve.",
                        Min = 0.01f, Kind = WeaponValueKind.Number,
                        Read = () => melee.forceCurve[melee.forceCurve.length - 1].time,
                        Write = duration => melee.forceCurve = RescaleCurve(melee.forceCurve,
                            duration / Math.Max(0.001f, melee.forceCurve[melee.forceCurve.length - 1].time), 1)
                    });
                // Shot direction is an added Choice row whose range comes from
                // WeaponShotDirectionRules.Names. The write casts the float index to int, which
                // truncates any fraction.
                if (component is RangeWeapon steered)
                    result.Add(new WeaponParameter
                    { Key = prefix + ":" + path + "/shotDirection", Label = "Shot direction",
                        Category = WeaponCategory.Firing, Owner = steered, Member = "shotDirection",
                        Hint = "Fire straight up, level toward the target, or the way the unit faces instead of the weapon's own aim. Weapon default changes nothing.",
                        Kind = WeaponValueKind.Choice, Integer = true,
                        Choices = WeaponShotDirectionRules.Names,
                        Min = 0, Max = WeaponShotDirectionRules.Names.Length - 1,
                        Read = () => WeaponShotDirection.Mode(steered),
                        Write = mode => WeaponShotDirection.Set(steered, (int)mode) });
                // Aim assistance always reads 1. Each write multiplies the values of the current
                // shootHelpAngleCurve by the multiplier and leaves key times alone, so writing 0.5
                // halves the curve's present values.
                if (component is RangeWeapon ranged)
                    result.Add(new WeaponParameter
                    {
                        Key = prefix + ":" + path + "/aimAssistance", Label = "Aim assistance",
                        Category = WeaponCategory.Firing,
                        Hint = "Multiplier for the weapon's native aim assistance. Zero disables it; one keeps the original strength.",
                        Min = 0, Max = 100, Kind = WeaponValueKind.Number,
                        Read = () => 1f,
                        Write = multiplier => ranged.shootHelpAngleCurve = RescaleCurve(
                            ranged.shootHelpAngleCurve, 1, multiplier)
                    });
                // A lift row needs a DodgeMove together with a DamageOverTimeEffect on the same
                // GameObject and a non-null moves array.
                if (component is DodgeMove dodge
                    && component.GetComponent<DamageOverTimeEffect>() != null && dodge.moves != null)
                {
                    // A poison effect reuses this native move. Only its actual lift force is shown,
                    // leaving any separate finishing throw unaffected.
                    var upward = dodge.moves.Where(move => move != null
                        && move.forceDirection == CombatMoveDataInstance.ForceDirection.Up
                        && move.force > 0).ToArray();
                    // When no move points Up with a positive force, no lift row is added.
                    if (upward.Length > 0)
                    {
                        // Forces are captured when the row is built, and each write scales from
                        // that capture. With a force of 20, writing 0.5 gives 10, and a later
                        // write of 2 gives 40 rather than 20.
                        var forces = upward.Select(move => move.force).ToArray();
                        result.Add(new WeaponParameter
                        { Key = prefix + ":" + path + "/liftStrength", Label = "Lift strength",
                            Category = WeaponCategory.Effects,
                            Hint = "Multiplier for the effect's upward lift. Lower values lift the target less; zero disables lift. Damage and the finishing throw stay separate.",
                            Min = 0, Max = 100, Step = 0.1f, Kind = WeaponValueKind.Number,
                            Read = () => 1f,
                            Write = strength =>
                            {
                                for (var index = 0; index < upward.Length; index++)
                                    upward[index].force = forces[index] * strength;
                            }
                        });
                    }
                }
            }

            // Referenced prefabs are scanned with the reference key as prefix, such as
            // "p:0@<type>#0/spawn0". Their rows therefore read
            // "p:0@<type>#0/spawn0:<path>/<member>", so nested copies of the same asset stay
            // apart.
            if (references)
                foreach (var child in References(root, prefix))
                    result.AddRange(Scan(child.Asset, child.Key, depth + 1));
            return result;
        }

        /// <summary>
        /// Scales value and tangents together so a bounded curve remains native-shaped.
        /// </summary>
        internal static AnimationCurve RescaleCurve(AnimationCurve source, float time, float value)
        {
            // A null source yields a flat curve from time 0 to 1 with value 0.
            if (source == null) return AnimationCurve.Constant(0, 1, 0);
            // Unity's keys getter returns a copy of the key array, so these edits reach a curve
            // only through the new AnimationCurve built below.
            var keys = source.keys;
            // Example from the swing-duration row: last key at 0.8 s and a requested 1.6 s gives a
            // time factor of 2 and a value factor of 1, so every key time doubles and both
            // tangents halve. The aim-assistance row passes time 1 and value 0.5, which halves
            // values and tangents alike.
            for (var index = 0; index < keys.Length; index++)
            {
                keys[index].time *= time;
                keys[index].value *= value;
                // Hermite tangents are slopes; both axes change so slope scales by value / time.
                keys[index].inTangent *= value / time;
                keys[index].outTangent *= value / time;
            }
            // Wrap modes are copied so the curve behaves like the source before its first key and
            // after its last.
            return new AnimationCurve(keys)
            { preWrapMode = source.preWrapMode, postWrapMode = source.postWrapMode };
        }

        /// <summary>
        /// One prefab slot found by References. Key becomes the prefix for scanning the referenced
        /// asset, Asset is the referenced object, and Owner is the component that holds the slot.
        /// </summary>
        internal sealed class AssetReference
        {
            internal string Key;
            internal GameObject Asset;
            internal Component Owner;
            /// <summary>
            /// Writes a given object back into the same slot. For EffectPrefab slots it stores the
            /// matching component of the clone; for every other slot it stores the GameObject
            /// itself.
            /// </summary>
            internal Action<GameObject> Replace;
        }

        /// <summary>
        /// Clone native prefabs referenced through Unity serialization, including order-based spawn lists.
        /// </summary>
        internal static IEnumerable<AssetReference> References(GameObject root, string prefix)
        {
            // An iterator: nothing runs until it is enumerated, and each enumeration walks the
            // hierarchy again.
            if (root == null) yield break;
            var components = root.GetComponentsInChildren<Component>(true);
            for (var index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (component == null) continue;
                // The path already carries the prefix, so a reference key reads like
                // "w:0@<type>#0/spawn".
                string path = prefix + ":" + ComponentPath(root.transform, component);

                // A cloned projectile update needs its shared synchronized settings to survive.
                if (component is SyncProjectileEffect) continue;

                // Unity's fake-null comparison must run only after type discovery.
                FieldInfo effectField = component.GetType().GetField("EffectPrefab",
                    BindingFlags.Instance | BindingFlags.Public);
                object rawEffectPrefab = effectField?.GetValue(component);
                if (rawEffectPrefab is Component effectPrefab)
                {
                    // Replace looks up the clone's component by effectPrefab's own runtime type,
                    // which can be narrower than the field's declared type.
                    yield return new AssetReference
                    {
                        Key = path + "/EffectPrefab", Asset = effectPrefab.gameObject, Owner = component,
                        Replace = clone => effectField.SetValue(component,
                            clone.GetComponent(effectPrefab.GetType()))
                    };
                }

                // Each non-empty entry of objectsToSpawn is its own reference, keyed by its array
                // index. spawn0 and spawn2 stay stable even when entry 1 is empty.
                if (component is ProjectileHit hit && hit.objectsToSpawn != null)
                {
                    for (var spawnIndex = 0; spawnIndex < hit.objectsToSpawn.Length; spawnIndex++)
                    {
                        ObjectToSpawn spawn = hit.objectsToSpawn[spawnIndex];
                        // spawn is declared inside the loop body, so each Replace closure writes
                        // into its own entry.
                        if (spawn?.objectToSpawn == null) continue;
                        yield return new AssetReference
                        {
                            Key = path + "/spawn" + spawnIndex, Asset = spawn.objectToSpawn,
                            Owner = component, Replace = clone => spawn.objectToSpawn = clone
                        };
                    }
                }
                // ProjectileHitSpawn and MeleeWeaponSpawn both use the suffix /spawn. The
                // component path before it includes the type name, so the keys still differ.
                if (component is ProjectileHitSpawn hitSpawn && hitSpawn.objectToSpawn?.objectToSpawn != null)
                    yield return new AssetReference
                    {
                        Key = path + "/spawn", Asset = hitSpawn.objectToSpawn.objectToSpawn,
                        Owner = component, Replace = clone => hitSpawn.objectToSpawn.objectToSpawn = clone
                    };
                // SpawnObject targets are skipped when they carry a Unit, or when they already lie
                // inside root's hierarchy; the component scan of root reaches those objects
                // directly.
                if (component is SpawnObject spawner && spawner.objectToSpawn != null && spawner.objectToSpawn.GetComponent<Unit>() == null
                    && !spawner.objectToSpawn.transform.IsChildOf(root.transform))
                    yield return new AssetReference
                    {
                        Key = path + "/objectToSpawn", Asset = spawner.objectToSpawn, Owner = component,
                        Replace = clone => spawner.objectToSpawn = clone
                    };
                if (component is TeslaCannon tesla && tesla.hitEffect != null)
                    yield return new AssetReference
                    {
                        Key = path + "/hitEffect", Asset = tesla.hitEffect, Owner = component,
                        Replace = clone => tesla.hitEffect = clone
                    };
                if (component is MeleeWeaponSpawn meleeSpawn && meleeSpawn.objectToSpawn != null)
                    yield return new AssetReference
                    {
                        Key = path + "/spawn", Asset = meleeSpawn.objectToSpawn, Owner = component,
                        Replace = clone => meleeSpawn.objectToSpawn = clone
                    };
            }
        }

        /// <summary>
        /// Builds an address for a component relative to root. It joins sibling indexes from root
        /// down to the component's object with dots, then adds @, the full type name, # and the
        /// index among same-type components on that object. Example: the second matching component
        /// on root's child 2, grandchild 0 gives "2.0@&lt;type&gt;#1". A component on root itself
        /// gives "@&lt;type&gt;#0".
        /// </summary>
        internal static string ComponentPath(Transform root, Component component)
        {
            var indexes = new List<int>();
            // The walk stops at root or at the top of the scene. When root is not an ancestor, the
            // indexes run up to the top-level object.
            for (var current = component.transform; current != root && current != null; current = current.parent)
                indexes.Add(current.GetSiblingIndex());
            indexes.Reverse();
            // GetComponents with a type also returns derived components, so the index counts all
            // components on the object that are assignable to this type, in their component order.
            var sameType = component.gameObject.GetComponents(component.GetType());
            int duplicate = Array.IndexOf(sameType, component);
            return string.Join(".", indexes) + "@" + component.GetType().FullName + "#" + duplicate;
        }

        /// <summary>
        /// Resolves a dotted member path on target's runtime type and wraps it in read and write
        /// delegates. Returns null when any segment is missing or non-public, when the last member
        /// is a read-only property, or when the last type is none of string, float, int, bool or an
        /// enum.
        /// </summary>
        internal static WeaponParameter Bind(object target, string member)
        {
            string[] names = member.Split('.');
            var members = new List<MemberInfo>();
            Type type = target.GetType();
            foreach (var name in names)
            {
                // A field wins over a property with the same name. Each segment's declared type
                // drives the lookup of the next segment.
                MemberInfo persistent = (MemberInfo)type.GetField(name,
                        BindingFlags.Instance | BindingFlags.Public)
                    ?? (MemberInfo)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (persistent == null) return null;
                members.Add(persistent);
                type = persistent is FieldInfo fieldInfo ? fieldInfo.FieldType : ((PropertyInfo)persistent).PropertyType;
            }
            // A read-only final property cannot take a written value, so no parameter is made for
            // it.
            if (members.Last() is PropertyInfo writableProperty && !writableProperty.CanWrite)
                return null;
            // Strings read as empty text when the path or the value is null.
            if (type == typeof(string))
                return new WeaponParameter
                {
                    Kind = WeaponValueKind.Text,
                    ReadText = () => ReadPath(target, members) as string ?? "",
                    WriteText = value => WritePath(target, members, value)
                };
            // Other final types, such as a whole Vector3 or a curve, are not bound; vectors are
            // reached through their axis paths instead.
            if (type != typeof(float) && type != typeof(int) && type != typeof(bool) && !type.IsEnum) return null;

            // Read converts the value at the path to float with the invariant culture, treating
            // null as 0 and a bool as 0 or 1. Write converts back: any non-zero number becomes
            // true for a bool, and int and enum values are rounded with Math.Round's banker's
            // rounding, so 2.5 becomes 2 and 3.5 becomes 4. Floats pass through unchanged.
            var parameter = new WeaponParameter
            {
                Kind = type == typeof(bool) ? WeaponValueKind.Bool
                    : type.IsEnum ? WeaponValueKind.Choice : WeaponValueKind.Number,
                Integer = type == typeof(int) || type.IsEnum,
                Choices = type.IsEnum ? Enum.GetNames(type) : null,
                Read = () => Convert.ToSingle(ReadPath(target, members) ?? 0, System.Globalization.CultureInfo.InvariantCulture),
                Write = number => WritePath(target, members, type == typeof(bool) ? number != 0
                    : type == typeof(int) ? (object)(int)Math.Round(number)
                    : type.IsEnum ? Enum.ToObject(type, (int)Math.Round(number)) : number)
            };
            // A burning effect is one cycle plus its repeated time. Expose those parts,
            // not an effect count that would also change the resulting total damage.
            if (target is DamageOverTimeEffect effect
                && (member == "effectTime" || member == "effectDuration"))
                parameter.Write = WeaponEffectTiming.Bind(effect, parameter.Write);
            return parameter;
        }

        /// <summary>
        /// Walks the members starting from target. A null intermediate value ends the walk with
        /// null, which the numeric Read then turns into 0.
        /// </summary>
        private static object ReadPath(object target, IEnumerable<MemberInfo> members)
        {
            object current = target;
            foreach (var member in members)
            {
                if (current == null) return null;
                current = Get(member, current);
            }
            return current;
        }

        private static void WritePath(object target, IList<MemberInfo> members, object value)
        {
            SetPath(target, members, 0, value);
        }

        private static object Get(MemberInfo member, object target)
        {
            return member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);
        }

        /// <summary>
        /// Recursive write. For each non-final segment it reads the current value, a boxed copy
        /// when the value is a struct, writes deeper into that copy, then assigns the copy back to
        /// its parent. For selfImpulse.z: read selfImpulse as a boxed Vector3, set z inside the
        /// box, then store the box back into selfImpulse. For the final segment, next is the new
        /// value itself.
        /// </summary>
        private static void SetPath(object target, IList<MemberInfo> members, int index, object value)
        {
            // A null intermediate stops the write at that level; the parent then reassigns the
            // same null it read.
            if (target == null) return;
            MemberInfo member = members[index];
            object next = index == members.Count - 1 ? value : Get(member, target);
            if (index < members.Count - 1)
            {
                // Value types in the path are copied by reflection, so parents must be reconstructed.
                SetPath(next, members, index + 1, value);
            }
            if (member is FieldInfo field) field.SetValue(target, next);
            else ((PropertyInfo)member).SetValue(target, next, null);
        }

        /// <summary>
        /// Adds one row per axis, with keys such as w:scale.x. Read always reports 1. Write
        /// multiplies that axis of the transform's current local scale, so writing 2 on an axis at
        /// 0.5 leaves it at 1.0.
        /// </summary>
        private static void Scale(List<WeaponParameter> result, Transform transform, string prefix,
            WeaponCategory category, string label)
        {
            // Multiply the original scale so an asset's natural proportions are preserved.
            foreach (var axis in new[] { 0, 1, 2 })
            {
                int index = axis;
                // Only the p:scale prefix gets the projectile wording; every other prefix gets the
                // weapon hint.
                result.Add(new WeaponParameter { Key = prefix + "." + "xyz"[index], Label = label + " " + "XYZ"[index],
                    Category = category, Hint = prefix == "p:scale"
                        ? "Multiplier relative to the original projectile size, including its particles and held visual before firing."
                        : "Multiplier relative to the original weapon size, including its held visuals.",
                    Kind = WeaponValueKind.Number, Min = 0.01f, Max = 1000, Step = 0.1f,
                    Read = () => 1, Write = value => { var scale = transform.localScale; scale[index] *= value; transform.localScale = scale; } });
            }
        }

        /// <summary>
        /// Adds a Number row with a Read of 0 and no Write delegate. min defaults to 0 and max to
        /// float.MaxValue unless the caller passes bounds, as the ±360 grip rotation does.
        /// </summary>
        private static void Custom(List<WeaponParameter> result, string key, string label, string hint,
            WeaponCategory category, float min = 0, float max = float.MaxValue)
        {
            // These values are consumed after the event; avoid reporting stale active-object state.
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint,
                Category = category, Kind = WeaponValueKind.Number, Min = min, Max = max, Read = () => 0 });
        }
    }
}
