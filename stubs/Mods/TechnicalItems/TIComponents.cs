// Stand-in for the Technical Items mod's ability components (assembly TechnicalItems, namespace TIComponents).
using System.Linq;
using System.Reflection;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace TIComponents
{
    /// <summary>Adds its abilities to the game's content, so that the unit creator offers them.</summary>
    [BepInPlugin("technicalitems", "Technical Items", "1.0.0")]
    public sealed class TechnicalItemsPlugin : BaseUnityPlugin
    {
        public const int ModId = -3;

        private void Awake()
        {
            var abilities = new (string Name, System.Type Behaviour)[] { ("Melee Blink", typeof(AddMeleeBlinkBehaviour)), ("Melee Disarm", typeof(AddMeleeDissarmBehaviour)),
                ("Melee Stick", typeof(MeleeAddStickBehaviour)), ("Nullify Delay", typeof(NullifyAllDelayBehaviour)) };
            for (int i = 0; i < abilities.Length; i++)
            {
                var ability = new GameObject(abilities[i].Name);
                DontDestroyOnLoad(ability);
                var id = new DatabaseID(ModId, i + 1);
                typeof(CharacterItem).GetField("m_entity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ability.AddComponent<Landfall.TABS.UnitEditor.SpecialAbility>(), new DatabaseEntity(id, abilities[i].Name));
                ability.AddComponent(abilities[i].Behaviour);
                DM.ContentDatabase.Instance().AssetLoader.AddAsset(id, ability);
            }
        }
    }

    /// <summary>Steers a projectile at its unit's target, turning at rot degrees a second, for expiration seconds.</summary>
    public class HomingProjCustomizedBehaviour : MonoBehaviour
    {
        public float force = 10f, drag = 1f, minRot = 90f, maxRot = 180f, upForce, prediction, expiration = 5f, counter, rot;
        public Rigidbody target;
        private Rigidbody body;

        private void Start()
        {
            body = GetComponent<Rigidbody>();
            rot = Random.Range(minRot, maxRot);
        }

        private void FixedUpdate()
        {
            counter += Time.fixedDeltaTime;
            if (!body || !target || counter > expiration) return;
            Vector3 aim = target.position + target.velocity * prediction - body.position;
            body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(aim), rot * Time.fixedDeltaTime);
            body.velocity *= Mathf.Clamp01(1f - drag * Time.fixedDeltaTime);
            body.AddForce(body.rotation * Vector3.forward * force + Vector3.up * upForce, ForceMode.Acceleration);
        }
    }

    /// <summary>The ability copies: an inactive template made from the original, kept for the ability's own spawns.</summary>
    internal static class TempCopy
    {
        internal static GameObject Make(GameObject original, bool homing)
        {
            if (!original) return null;
            GameObject copy = Object.Instantiate(original);
            copy.SetActive(false);
            if (homing && !copy.GetComponent<HomingProjCustomizedBehaviour>()) copy.AddComponent<HomingProjCustomizedBehaviour>();
            return copy;
        }
    }

    public class ChangeWeaponProjectileHomingBehaviour : MonoBehaviour
    {
        public GameObject MakeTempCopy(GameObject original) => TempCopy.Make(original, true);
    }

    public class ChangeAbilityProjectileHomingBehaviour : MonoBehaviour
    {
        public GameObject MakeTempCopy(GameObject original) => TempCopy.Make(original, true);
    }

    public class ThrowMeleeWeaponBehaviour : MonoBehaviour
    {
        public GameObject MakeTempCopy(GameObject original) => TempCopy.Make(original, false);
    }

    /// <summary>Switches weapons when the target comes within distance.</summary>
    public class SwapDistanceBaseBehaviour : MonoBehaviour
    {
        public Unit unit;
        public bool swapped;
        public float distance = 5f;

        public void WeaponSwap(bool swap) => swapped = swap;
        private void Start() => unit = GetComponentInParent<Unit>();

        private void Update()
        {
            if (!unit || !unit.data || !unit.data.mainRig || !unit.data.targetMainRig) return;
            bool want = Vector3.Distance(unit.data.mainRig.position, unit.data.targetMainRig.position) <= distance;
            if (want != swapped) WeaponSwap(want);
        }
    }

    /// <summary>Switches weapons when the unit is down to half its health.</summary>
    public class SwapDistanceHalfBehaviour : MonoBehaviour
    {
        public Unit unit;
        public bool swapped;

        public void WeaponSwap(bool swap) => swapped = swap;
        private void Start() => unit = GetComponentInParent<Unit>();

        private void Update()
        {
            if (!unit || !unit.data) return;
            bool want = unit.data.health <= unit.data.maxHealth * 0.5f;
            if (want != swapped) WeaponSwap(want);
        }
    }

    /// <summary>Spawns the fused unit on the owner's team at the owner's place.</summary>
    public class FusionMechanicBehaviour : MonoBehaviour
    {
        public UnitBlueprint fusionUnit;

        public Unit Spawn()
        {
            Unit owner = GetComponentInParent<Unit>();
            if (!fusionUnit || !owner) return null;
            fusionUnit.Spawn(transform.position, transform.rotation, owner.Team, out Unit spawned, 1f, false);
            return spawned;
        }
    }

    /// <summary>Gives the unit's melee weapons a sticking hit.</summary>
    public class MeleeAddStickBehaviour : MonoBehaviour
    {
        private void Start() { foreach (MeleeWeapon weapon in GetComponentInParent<Unit>()?.GetComponentsInChildren<MeleeWeapon>(true) ?? new MeleeWeapon[0]) if (!weapon.GetComponent<MeleeWeaponStick>()) weapon.gameObject.AddComponent<MeleeWeaponStick>(); }
    }

    /// <summary>Gives the unit's melee weapons a blink on hit.</summary>
    public class AddMeleeBlinkBehaviour : MonoBehaviour
    {
        private void Start()
        {
            Unit unit = GetComponentInParent<Unit>();
            if (!unit) return;
            foreach (MeleeWeapon weapon in unit.GetComponentsInChildren<MeleeWeapon>(true)) weapon.gameObject.AddComponent<BlinkDagger>();
            Debug.Log("Technical Items: melee blink on " + unit.name + " (" + unit.Team + ")");
        }
    }

    /// <summary>Gives the unit's melee weapons a disarming hit.</summary>
    public class AddMeleeDissarmBehaviour : MonoBehaviour
    {
        private void Start() { foreach (MeleeWeapon weapon in GetComponentInParent<Unit>()?.GetComponentsInChildren<MeleeWeapon>(true) ?? new MeleeWeapon[0]) weapon.gameObject.AddComponent<MeleeWeaponDissarm>(); }
    }

    /// <summary>Takes the waiting out of the unit's delayed events.</summary>
    public class NullifyAllDelayBehaviour : MonoBehaviour
    {
        private void Start() { foreach (DelayEvent delay in GetComponentInParent<Unit>()?.GetComponentsInChildren<DelayEvent>(true) ?? new DelayEvent[0]) delay.delay = delay.randomDelay = 0f; }
    }

    public class DestroyAbilitiesModelBehaviour : MonoBehaviour { }
    public class DestroyAbilitiesParticlesBehaviour : MonoBehaviour { }
}
