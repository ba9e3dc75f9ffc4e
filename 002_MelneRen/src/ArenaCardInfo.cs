/*
 * Builds the card display for a unit blueprint: For picks a spell, building or troop builder by
 * classification checks, each filling a Sheet with a kind heading and icon/label/value rows, then
 * Abilities appends text lines. Troop stats are read from the blueprint's weapon, projectile and
 * fist objects, partly through reflection. Attack keeps the strongest arm's volley, Explosions
 * walks serialised data to total blast damage, and BodyHit reads collision damage. Troop weighs
 * these against each other to pick one damage row. Building and spell rows come mostly from
 * ArenaCardStats, with per-kind defaults. Number and Whole format every numeric value.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Stat rows and ability lines shown on a unit's card.
/// </summary>
internal static class ArenaCardInfo
{
    /// <summary>
    /// Collects one card's rows in the order builders add them, so the call order inside Troop,
    /// Building and Spell is the display order.
    /// </summary>
    internal sealed class Sheet
    {
        internal string Kind = "";
        internal readonly List<Row> Rows = new List<Row>();
        internal readonly List<string> Abilities = new List<string>();

        /// <summary>
        /// Empty or null values are dropped here, so callers can pass an optional value without
        /// checking it first.
        /// </summary>
        internal void Add(string icon, string label, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            Rows.Add(new Row { Icon = icon, Label = label, Value = value });
        }
    }

    internal struct Row
    {
        internal string Icon, Label, Value;
    }

    /// <summary>
    /// A destroyed or null blueprint yields an empty sheet whose Kind is "". The spell check runs
    /// first, so a blueprint matching both spell and building is shown as a spell. If a builder
    /// throws, rows added before the throw stay, one "Stats: unavailable" row follows them, and
    /// Abilities is skipped.
    /// </summary>
    internal static Sheet For(UnitBlueprint bp)
    {
        var sheet = new Sheet();
        if (!bp)
            return sheet;
        try
        {
            if (ArenaSpellUnits.Is(bp))
                Spell(bp, sheet);
            else if (ArenaBuildingPreviewRange.IsBuilding(bp)
                || MelneRenLocal.BuildingKinds.TryMovement(bp, out _))
                Building(bp, sheet);
            else
                Troop(bp, sheet);
            Abilities(bp, sheet);
        }
        catch (System.Exception e)
        {
            sheet.Add("sparkle", "Stats", "unavailable");
            Debug.LogWarning("MelneRen: card stats for " + bp.name + ": " + e.Message);
        }
        return sheet;
    }

    static void Troop(UnitBlueprint bp, Sheet sheet)
    {
        // A failed read gives null, which counts as one unit; an empty list also gives Max(1, 0) =
        // 1. Three members give n = 3 and the heading "TROOP  •  3 UNITS".
        var members = Safe(() => ArenaPreviewFormation.Read(bp), null);
        int n = Mathf.Max(1, members?.Count ?? 1);
        sheet.Kind = n > 1 ? "TROOP  •  " + n + " UNITS" : "TROOP";

        // Health is floored at 1; health 250 with n = 3 shows "250  ×3".
        float hp = Mathf.Max(1f, bp.health);
        // Health is per unit; the pack size is shown beside it.
        sheet.Add("heart", "Health", Whole(hp) + (n > 1 ? "  ×" + n : ""));

        bool heals = Heals(bp);
        // Without a weapon of its own, another member of the formation may
        // carry the weapon or fist that does the hitting.
        var weaponOwner = bp;
        // Only the first other member with a Weapon script or a fist is taken. The blueprint
        // itself is skipped, so a single-unit troop keeps its own blueprint.
        if (!HasWeapon(bp) && members != null)
            foreach (var member in members)
                if (member.Blueprint && member.Blueprint != bp
                    && (HasWeapon(member.Blueprint) || Fist(member.Blueprint)))
                {
                    weaponOwner = member.Blueprint;
                    break;
                }

        // Example: a fist-only owner with arm.Hit 40 and body 60 has its strike cleared and shows
        // "≈60". An owner with a Weapon and arm.Hit 40 has body set to 0, so the swing row wins.
        var arm = Attack(weaponOwner);
        float body = BodyHit(weaponOwner);
        // Without a weapon script a harder body hit replaces the swing;
        // otherwise a landed swing replaces the body hit.
        if (!HasWeapon(weaponOwner) && body > arm.Hit)
            arm = default(Strike);
        else if (arm.Hit > 0f)
            body = 0f;
        // Explosion damage is read from the card's own blueprint, not from weaponOwner.
        float explosion = AbilityExplosion(bp, out bool explosive);

        string packWord = n > 1 ? "  (" + n + " units)" : "";
        // Damage rows are chosen by priority: healing, then a near-zero damage multiplier on
        // weaponOwner, then a swing, then a body hit, then explosion or "Special". Only one damage
        // row is added.
        if (heals)
            sheet.Add("heal", "Heals", "Allies nearby");
        else if (weaponOwner.damageMultiplier <= 0.001f)
            sheet.Add("sword", "Damage per hit", "0");
        else if (arm.Hit > 0f)
        {
            // Hit 12.5, Count 3 and n = 2 give "12.5 × 3  (2 units)".
            sheet.Add("sword", "Damage per hit",
                Number(arm.Hit) + (arm.Count > 1 ? " × " + arm.Count : "") + packWord);
            // A cadence of 30 s or more is shown as "One shot"; 1.25 shows "1.25 s".
            sheet.Add("clock", "Hits every", arm.Every >= 30f ? "One shot" : Number(arm.Every) + " s");
        }
        else if (body > 0f)
            sheet.Add("sword", "Damage per hit", "≈" + Number(body) + packWord);
        else
            sheet.Add("sword", "Damage per hit", explosion > 0f ? "Explodes" : "Special");

        if (explosion > 0f)
            sheet.Add("burst", explosive ? "Explosion" : "Ability blast", Number(explosion));

        // Reach below 3.5 shows "Melee"; 12 shows "12 m".
        float reach = Reach(weaponOwner);
        sheet.Add("bow", "Range", reach >= 3.5f ? Number(reach) + " m" : "Melee");
        sheet.Add("target", "Targets", Targeting(bp, heals));
        // A multiplier of 1.2 shows "120"; a negative multiplier is clamped to 0.
        sheet.Add("speed", "Move speed",
            Whole(100f * Mathf.Max(0f, bp.movementSpeedMuiltiplier)));
    }

    /// <summary>
    /// Every branch starts with a Health row and ends with Lifetime. The rows between depend on the
    /// building kind, checked in a fixed order.
    /// </summary>
    static void Building(UnitBlueprint bp, Sheet sheet)
    {
        sheet.Kind = "BUILDING";
        float hp = Mathf.Max(1f, bp.health);
        sheet.Add("heart", "Health", Whole(hp));

        // Economy and special buildings get their own rows.
        if (ArenaGoldMineUnits.Is(bp))
        {
            // Each Get call passes a per-kind value as its last argument, beside the stat it asks
            // for.
            float yield = ArenaCardStats.Get(bp, ArenaCardStat.GoldYield, 1f);
            float tick = ArenaCardStats.Get(bp, ArenaCardStat.ProductionInterval,
                13f);
            sheet.Add("coin", "Makes gold", "+" + Number(yield) + " every "
                + Number(tick) + " s");
            sheet.Add("target", "Targets", "None (economy)");
        }
        else if (ArenaNecromancyUnits.Is(bp))
        {
            float percent = ArenaCardStats.Get(bp,
                ArenaCardStat.MaxHealthDpsPercent, 5f);
            sheet.Add("skull", "Drain", "-" + Number(percent) + "% max HP / s");
            sheet.Add("people", "Targets at once", "2");
            sheet.Add("bow", "Range", Number(ArenaCardStats.Get(bp,
                ArenaCardStat.AttackRange, 7f)) + " m");
            sheet.Add("target", "Targets", "Closest enemies");
        }
        else if (ArenaMummyCoffinUnits.Is(bp))
        {
            float percent = ArenaCardStats.Get(bp,
                ArenaCardStat.MaxHealthDpsPercent, 5f);
            sheet.Add("skull", "Squeeze", "-" + Number(percent) + "% max HP / s");
            sheet.Add("bow", "Range", Number(ArenaCardStats.Get(bp,
                ArenaCardStat.AttackRange, 6f)) + " m");
            sheet.Add("target", "Targets", "Grabs one enemy");
        }
        else if (ArenaMysteriousBarrelsUnits.Is(bp))
        {
            sheet.Add("people", "Releases", "3 Halflings as it breaks");
            sheet.Add("target", "Targets", "None (spawner)");
        }
        else
        {
            // The generic branch shows attack rows only when damage / interval is positive. Damage
            // 30 every 2 s gives dps 15 and rows "30" and "2 s". Interval 299, 0 or a throwing
            // read leaves dps at 0 and no attack rows.
            float dps = 0f, damage = 0f, interval = 0f;
            try
            {
                interval = ArenaCardStats.Interval(bp);
                damage = ArenaCardStats.Damage(bp);
                // 299 is the "does not attack" configuration.
                if (interval > 0f && interval < 299f) dps = damage / interval;
            }
            catch { }
            if (dps > 0f)
            {
                sheet.Add("sword", "Damage per hit", Number(damage));
                sheet.Add("clock", "Hits every", Number(interval) + " s");
            }

            float range = Safe(() => ArenaBuildingPreviewRange.For(bp), 0f);
            if (range > 0f)
                sheet.Add("bow", "Range", Number(range) + " m");
            // The spawner script type is looked up by name. A null type means no spawner is
            // detected.
            var spawnerType = ArenaBetterTracing.Type("SpawnerAbilityBehaviour");
            bool spawns = spawnerType != null && (bool)bp.UnitBase
                && (bool)bp.UnitBase.GetComponentInChildren(spawnerType, true);
            // Buildings-only targeting takes precedence over attacking. A building with neither an
            // attack nor a spawner shows "None".
            sheet.Add("target", "Targets",
                bp.TargetingComponent is MelneRenLocal.BuildingsOnlyTargeting
                ? "Buildings only"
                : dps > 0f ? "Closest enemy" : spawns ? "None (spawner)" : "None");
        }

        // The health passed in is floored at 1, which matters only for FixedHealth decay, where it
        // is the divisor.
        float life = Lifetime(bp, Mathf.Max(1f, bp.health));
        sheet.Add("hourglass", "Lifetime", life > 0f ? Number(life) + " s" : "Unlimited");
    }

    /// <summary>
    /// Solar spells return after their heal rows, so they get no damage, stun or slow rows.
    /// </summary>
    static void Spell(UnitBlueprint bp, Sheet sheet)
    {
        sheet.Kind = "SPELL";
        if (ArenaSolarUnits.Is(bp))
        {
            sheet.Add("heal", "Heals", "Your troops in the area");
            sheet.Add("burst", "Radius", Number(ArenaCardStats.Radius(bp)) + " m");
            sheet.Add("target", "Targets", "AoE heal (allies)");
            return;
        }

        float damage = ArenaCardStats.Damage(bp);
        // A fixed charge does not hit again; calling its reload a hit cadence
        // suggested this spell keeps dealing damage after it lands.
        if (ArenaBombUnits.Is(bp) || ArenaLightningUnits.Is(bp) || ArenaBoulderUnits.Is(bp))
            sheet.Add("sword", "Damage", Number(damage));
        else
            sheet.Add("sword", "Damage per hit", Number(damage));
        // Spells placeable anywhere list tower damage at 60%: damage 200 gives "120  (60%)".
        if (ArenaSpellPlacement.Anywhere(bp))
            sheet.Add("crown", "Tower damage", Number(damage * 0.6f)
                + "  (" + Whole(0.6f * 100f) + "%)");
        // Boulders list a width of twice the hit radius that ArenaBoulderRules derives from the
        // card radius; other spells list the radius itself.
        if (ArenaBoulderUnits.Is(bp))
            sheet.Add("burst", "Width",
                Number(2f * ArenaBoulderRules.HitRadius(ArenaCardStats.Radius(bp))) + " m");
        else
            sheet.Add("burst", "Radius", Number(ArenaCardStats.Radius(bp)) + " m");
        // These rows appear only when the stat exists. Stun and slow also need a positive value.
        if (ArenaCardStats.Has(bp, ArenaCardStat.Interval))
            sheet.Add("clock", "Hit every", Number(ArenaCardStats.Interval(bp)) + " s");
        if (ArenaCardStats.Has(bp, ArenaCardStat.Duration))
            sheet.Add("hourglass", "Lasts", Number(ArenaCardStats.Get(bp, ArenaCardStat.Duration, 0f)) + " s");
        if (ArenaCardStats.Has(bp, ArenaCardStat.Stun)
            && ArenaCardStats.Get(bp, ArenaCardStat.Stun, 0f) > 0f)
            sheet.Add("clock", "Stun", Number(ArenaCardStats.Get(bp, ArenaCardStat.Stun, 0f)) + " s");
        if (ArenaCardStats.Has(bp, ArenaCardStat.SlowPercent)
            && ArenaCardStats.Get(bp, ArenaCardStat.SlowPercent, 0f) > 0f)
            sheet.Add("speed", "Slow", Whole(ArenaCardStats.Get(bp, ArenaCardStat.SlowPercent, 0f)) + "%");
        sheet.Add("target", "Targets", ArenaBoulderUnits.Is(bp) ? "AoE (rolling line)" : "AoE");
    }

    /// <summary>
    /// One volley: Hit is damage per shot, Count is shots per cooldown and Every is seconds between
    /// volleys. The all-zero default means no usable strike.
    /// </summary>
    struct Strike
    {
        internal float Hit, Every;
        internal int Count;
    }

    /// <summary>
    /// The right arm is listed first, and replacement needs a strictly larger volley, so the right
    /// arm wins ties.
    /// </summary>
    static Strike Attack(UnitBlueprint bp)
    {
        // Keep the hardest hit and the arm that delivers it.
        var best = default(Strike);
        var arms = new List<(GameObject, GameObject)> {
            (bp.RightWeapon, bp.rightProjectile ? bp.rightProjectile.gameObject : null),
            (bp.LeftWeapon, bp.leftProjectile ? bp.leftProjectile.gameObject : null)
        };
        bool someWeaponScript = arms.Any(a => a.Item1 && a.Item1.GetComponent<Weapon>());
        // The fist is used only when neither arm has a Weapon, and it counts only if it carries a
        // Weapon component itself; otherwise the result stays all zero.
        if (!someWeaponScript)
        {
            var fist = Fist(bp);
            if (fist)
                // Without a weapon script on either arm, the fist does the hitting.
                arms = new List<(GameObject, GameObject)> { (fist, null) };
        }
        float multiplier = Mathf.Max(0f, bp.damageMultiplier);
        foreach (var (weaponObject, effectObject) in arms)
        {
            var weapon = weaponObject ? weaponObject.GetComponent<Weapon>() : null;
            if (!weapon)
                continue;
            // The blueprint's projectile takes precedence over the RangeWeapon's ObjectToSpawn.
            var effect = effectObject;
            if (!effect && weapon is RangeWeapon blueprintWeapon)
                effect = blueprintWeapon.ObjectToSpawn;
            float one;
            // With a projectile, the multiplier scales both impact and blast damage; on the melee
            // path it scales impact only.
            if (effect)
                one = (Impact(effect) + Explosions(effect)) * multiplier;
            else
                // Melee blows hit through ProjectileHit on parts of the weapon
                // itself, not a separate projectile object.
                one = Impact(weapon.gameObject) * multiplier + Explosions(weapon.gameObject);
            // Barrage weapons spend one cooldown on several simultaneous shots.
            int shots = weapon is RangeWeapon
                ? Mathf.Max(1, IntField(weapon, "numberOfObjects", 1)) : 1;
            // The unit's attack speed divides the weapon's cooldown.
            float every = Mathf.Max(0.05f, weapon.internalCooldown)
                / Mathf.Max(0.05f, bp.attackSpeedMultiplier > 0f ? bp.attackSpeedMultiplier : 1f);
            // Volleys are compared by total damage, so 10 × 3 = 30 beats 25 × 1.
            if (one * shots > best.Hit * best.Count)
                best = new Strike { Hit = one, Count = shots, Every = every };
        }
        return best;
    }

    /// <summary>The fist hanging off the blueprint, read from an animator's
    /// fist reference field.</summary>
    static GameObject Fist(UnitBlueprint bp)
    {
        if (!(bool)bp.UnitBase)
            return null;
        foreach (var animator in bp.UnitBase.GetComponentsInChildren<Component>(true))
        {
            if (!animator)
                continue;
            var field = animator.GetType().GetField("fistRefernce",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? animator.GetType().GetField("fistReference",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null)
                continue;
            // Some animators keep a GameObject, others a component on it.
            var value = field.GetValue(animator);
            if (value is GameObject go && go)
                return go;
            if (value is Component c && c)
                return c.gameObject;
        }
        return null;
    }

    /// <summary>
    /// The first ProjectileHit found takes precedence over any CollisionWeapon; negative damage
    /// counts as 0.
    /// </summary>
    static float Impact(GameObject go)
    {
        if (!go)
            return 0f;
        var hit = go.GetComponentInChildren<ProjectileHit>(true);
        if (hit)
            return Mathf.Max(0f, hit.damage);
        var collision = go.GetComponentInChildren<CollisionWeapon>(true);
        return collision ? Mathf.Max(0f, collision.damage) : 0f;
    }

    /// <summary>Total split-blast damage anywhere in a (possibly nested)
    /// projectile or object.</summary>
    static float Explosions(GameObject root)
    {
        if (!root)
            return 0f;
        var seen = new HashSet<int>();
        float total = 0f;
        // Traverse the data graph instead of the component graph: a split
        // blast may hang off a script as a reference or as an element of a
        // list the script serialises, so a GetComponent<Explosion>() sees
        // none of it.
        void Visit(object value, int depth)
        {
            if (value == null || depth > 4)
                return;
            if (value is GameObject go)
            {
                if (go && seen.Add(go.GetInstanceID()))
                    foreach (var c in go.GetComponentsInChildren<Component>(true))
                        Scan(c, depth);
                return;
            }
            if (value is Component c2)
            {
                if (c2)
                    Visit(c2.gameObject, depth);
                return;
            }
            // Other engine objects such as assets are not followed.
            if (value is UnityEngine.Object || value is string)
                return;
            if (value is IEnumerable many)
            {
                int n = 0;
                foreach (var v in many)
                {
                    if (++n > 32)
                        break;
                    Visit(v, depth);
                }
                return;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || !type.IsSerializable
                // Only the game's own serialisable types are followed.
                || type.Assembly != typeof(Weapon).Assembly)
                return;
            // Private fields are followed as well as public ones.
            foreach (var field in type.GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = field.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string))
                    continue;
                Visit(field.GetValue(value), depth + 1);
            }
        }

        // Adds the float "damage" field of any component whose type name ends in "Explosion", then
        // follows its script fields.
        void Scan(Component c, int depth)
        {
            if (!c)
                return;
            var type = c.GetType();
            // An explosive armour item is the same split-blast shape.
            if ((type.Name == "Explosion" || type.Name.EndsWith("Explosion", System.StringComparison.Ordinal))
                && seen.Add(c.GetInstanceID()))
                total += Mathf.Max(0f, FloatField(c, "damage", 0f));
            // Built-in engine components are not followed further.
            if (c is Transform || c is Renderer || c is MeshFilter || c is Collider
                || c is Rigidbody || c is Animator)
                return;
            // Declared fields of the script's own types only, stopping at
            // MonoBehaviour and Component.
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component);
                t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = field.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)
                    || ft == typeof(Vector3) || ft == typeof(Color))
                    continue;
                // Units and data handlers are the troop, not part of the blast.
                if (typeof(Unit).IsAssignableFrom(ft) || typeof(DataHandler).IsAssignableFrom(ft))
                    continue;
                // References within the same hierarchy are skipped.
                object v;
                // A field whose read throws is skipped.
                try { v = field.GetValue(c); }
                catch { continue; }
                // Links back into the component's own hierarchy are skipped, so only references
                // out to other objects, such as spawned prefabs, are followed.
                if (v is Component link && link && link.transform.root == c.transform.root)
                    continue;
                if (v is GameObject objectLink && objectLink
                    && objectLink.transform.root == c.transform.root)
                    continue;
                Visit(v, depth + 1);
            }
        }

        Visit(root, 0);
        return total;
    }

    /// <summary>
    /// Takes the largest CollisionWeapon damage on the unit base or its spawned children, scaled:
    /// 20 × 1.5 = 30.
    /// </summary>
    static float BodyHit(UnitBlueprint bp)
    {
        float best = 0f;
        if ((bool)bp.UnitBase)
            foreach (var c in bp.UnitBase.GetComponentsInChildren<CollisionWeapon>(true))
                if ((bool)c)
                    best = Mathf.Max(best, c.damage);
        foreach (var part in bp.objectsToSpawnAsChildren ?? new GameObject[0])
            if ((bool)part)
                foreach (var c in part.GetComponentsInChildren<CollisionWeapon>(true))
                    if ((bool)c)
                        best = Mathf.Max(best, c.damage);
        return best * Mathf.Max(0f, bp.damageMultiplier);
    }

    /// <summary>The biggest damage carried by the unit's own detachable
    /// parts.</summary>
    static float AbilityExplosion(UnitBlueprint bp, out bool explosive)
    {
        float best = 0f;
        explosive = false;
        foreach (var part in bp.objectsToSpawnAsChildren ?? new GameObject[0])
        {
            if (!part)
                continue;
            float value = Explosions(part);
            if (value > best)
            {
                best = value;
                explosive = Regex.IsMatch(part.name, "boom|barrel|bomb|explo",
                    RegexOptions.IgnoreCase);
            }
        }
        return best * Mathf.Max(0f, bp.damageMultiplier);
    }

    /// <summary>
    /// A null or destroyed blueprint has no weapon.
    /// </summary>
    static bool HasWeapon(UnitBlueprint bp)
    {
        return bp && ((bp.RightWeapon && bp.RightWeapon.GetComponent<Weapon>())
            || (bp.LeftWeapon && bp.LeftWeapon.GetComponent<Weapon>()));
    }

    /// <summary>
    /// maxRange 8 with rangeMultiplier 1.5 gives 12. A non-positive multiplier counts as 1, and no
    /// Weapon on either arm gives 0, which Troop shows as "Melee".
    /// </summary>
    static float Reach(UnitBlueprint bp)
    {
        float best = 0f;
        float multiplier = bp.rangeMultiplier > 0f ? bp.rangeMultiplier : 1f;
        foreach (var weaponObject in new[] { bp.RightWeapon, bp.LeftWeapon })
        {
            var weapon = weaponObject ? weaponObject.GetComponent<Weapon>() : null;
            if (weapon)
                best = Mathf.Max(best, FloatField(weapon, "maxRange", 0f) * multiplier);
        }
        return best;
    }

    static bool Heals(UnitBlueprint bp)
    {
        // Any exception while checking counts as not healing.
        return Safe(() =>
            ArenaHealingWeapons.HealingPrefab(bp.RightWeapon)
            || ArenaHealingWeapons.HealingPrefab(bp.LeftWeapon)
            || (bp.rightProjectile && ArenaHealingWeapons.HealingPrefab(bp.rightProjectile.gameObject))
            || (bp.leftProjectile && ArenaHealingWeapons.HealingPrefab(bp.leftProjectile.gameObject)), false);
    }

    static string Targeting(UnitBlueprint bp, bool heals)
    {
        if (heals)
            return "Hurt allies";
        return bp.TargetingComponent is MelneRenLocal.BuildingsOnlyTargeting
            ? "Buildings only" : "Closest enemy";
    }


    /// <summary>
    /// Decay is reduced to percent of health lost per second, and lifetime is 100 / percent.
    /// FixedHealth treats DecayPerSecond as health points: 10 per second on 500 health is 2 %/s, or
    /// 50 s. A percent of 0 or below returns 0, shown as "Unlimited".
    /// </summary>
    static float Lifetime(UnitBlueprint bp, float hp)
    {
        float percent;
        if (MelneRenLocal.BuildingKinds.TryMovement(bp, out var movement))
            percent = movement.Mode == MelneRenLocal.DecayMode.FixedHealth
                ? movement.DecayPerSecond * 100f / hp : movement.DecayPerSecond;
        // Special buildings read their decay from card stats, with a default
        // per kind.
        else if (ArenaGoldMineUnits.Is(bp) || ArenaNecromancyUnits.Is(bp)
            || ArenaMummyCoffinUnits.Is(bp) || ArenaMysteriousBarrelsUnits.Is(bp))
            percent = ArenaCardStats.Get(bp, ArenaCardStat.HealthDecayPercent,
                ArenaNecromancyUnits.Is(bp) ? 0f
                : ArenaMummyCoffinUnits.Is(bp) ? 2.7f
                : ArenaMysteriousBarrelsUnits.Is(bp) ? 2f : 100f / 93f);
        else
            return 0f;
        return percent > 0f ? 100f / percent : 0f;
    }

    /// <summary>The actual effects, which no numeric row can convey.</summary>
    static void Abilities(UnitBlueprint bp, Sheet sheet)
    {
        if (ArenaNecromancyUnits.Is(bp))
            sheet.Abilities.Add("Life drain: beams to up to 2 enemies; its own decay is halved while draining");
        if (ArenaMummyCoffinUnits.Is(bp))
            sheet.Abilities.Add("Grab: pulls in one enemy and squeezes it");
        if (ArenaMysteriousBarrelsUnits.Is(bp))
            sheet.Abilities.Add("Each third of its health lost releases Halflings");
        if (ArenaGoldMineUnits.Is(bp))
            sheet.Abilities.Add("Gives 1 gold when destroyed");
        if (ArenaSolarUnits.Is(bp))
            sheet.Abilities.Add("Light damage to enemies; mainly a heal");

        // Children spawned with the unit (numbered variants collapse to one name).
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // "R. Knight" becomes "Knight", so a child named after the unit is not listed.
        string own = bp.Name.StartsWith("R. ") ? bp.Name.Substring(3) : bp.Name;
        foreach (var part in bp.objectsToSpawnAsChildren ?? new GameObject[0])
        {
            if (!part)
                continue;
            // Body pieces and worn items are not abilities.
            string name = Clean(part.name);
            // Names shorter than 2 characters and case-insensitive duplicates are dropped.
            if (name.Length >= 2 && !name.Equals(own, System.StringComparison.OrdinalIgnoreCase)
                && !Prop(name) && seen.Add(name))
                sheet.Abilities.Add(name);
        }
    }

    /// <summary>Names of pieces a troop is built from or wears, which are
    /// not listed as abilities.</summary>
    static bool Prop(string name)
    {
        foreach (var part in new[] { "Torso", "Hip", "Elbow", "Shoulder", "Knee", "Armor",
            "Armour", "Leg", "Walk", "Helmet", "Hat", "Cape" })
            if (Regex.IsMatch(name, "\\b" + part + "\\b", RegexOptions.IgnoreCase))
                return true;
        return false;
    }

    /// <summary>Spaced, prefix-stripped name of a spawned child.</summary>
    static string Clean(string name)
    {
        name = name.Replace("(Clone)", "").Replace("_", " ");
        if (name.StartsWith("MOD ONLY ", System.StringComparison.OrdinalIgnoreCase))
            name = name.Substring(9);
        name = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        // Prefixes are checked in this order, so "Ability Move X" loses both prefixes but "Move
        // Ability X" loses only "Move ".
        foreach (var prefix in new[] { "Ability ", "Move ", "Effect ", "E " })
            if (name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                name = name.Substring(prefix.Length);
        return Regex.Replace(name, @"\s+\(\d+\)$", "").Trim();
    }

    /// <summary>
    /// Output uses the current culture's decimal separator. 123.6 gives "124", 12.34 gives "12.3",
    /// 1.256 gives "1.26" and 2 gives "2".
    /// </summary>
    static string Number(float v)
    {
        if (v >= 100f)
            return Mathf.Round(v).ToString("0");
        if (v >= 10f)
            return v.ToString("0.#");
        return v.ToString("0.##");
    }

    /// <summary>
    /// Mathf.Round sends .5 to the even neighbour, so 2.5 shows "2".
    /// </summary>
    static string Whole(float v) { return Mathf.Round(v).ToString("0"); }

    /// <summary>
    /// Only an int field counts; any other type returns the fallback. A private field declared on a
    /// base class is not found here, unlike in FloatField.
    /// </summary>
    static int IntField(object o, string name, int fallback)
    {
        var field = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        return field != null && field.FieldType == typeof(int) ? (int)field.GetValue(o) : fallback;
    }

    /// <summary>
    /// A same-named field that is not a float is passed over, and the search continues up the
    /// hierarchy.
    /// </summary>
    static float FloatField(object o, string name, float fallback)
    {
        // Declared fields per type, walking up the hierarchy, so only a
        // float field of that name is read.
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var field = t.GetField(name,
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(float))
                return (float)field.GetValue(o);
        }
        return fallback;
    }

    /// <summary>
    /// Any exception from the read returns the fallback.
    /// </summary>
    static T Safe<T>(System.Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }
}
